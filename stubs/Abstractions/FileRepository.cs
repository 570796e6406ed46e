// Stand-in for the company library Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence: a repository kept in one
// JSON file per type, so what is stored outlives a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence
{
    public interface IRepository<T>
    {
        IEnumerable<T> GetAll();
        void Add( T item );
        void Delete( T item );
    }

    /// <summary>Items of type T in the file &lt;folder&gt;/&lt;T&gt;.json (relative to the program's folder); an item is deleted by its JSON form.</summary>
    public class FileRepository<T> : IRepository<T>
    {
        private static readonly object FileLock = new object();
        private readonly string file;

        public FileRepository( string folder )
        {
            file = Path.Combine( Path.GetFullPath( folder, AppContext.BaseDirectory ), typeof( T ).Name + ".json" );
            Directory.CreateDirectory( Path.GetDirectoryName( file ) );
        }

        public IEnumerable<T> GetAll()
        {
            lock ( FileLock )
            {
                return Read();
            }
        }

        public void Add( T item )
        {
            lock ( FileLock )
            {
                var items = Read();
                items.Add( item );
                File.WriteAllText( file, JsonConvert.SerializeObject( items ) );
            }
        }

        public void Delete( T item )
        {
            lock ( FileLock )
            {
                var items = Read();
                var json = JsonConvert.SerializeObject( item );
                var index = items.FindIndex( i => JsonConvert.SerializeObject( i ) == json );
                if ( index >= 0 )
                {
                    items.RemoveAt( index );
                    File.WriteAllText( file, JsonConvert.SerializeObject( items ) );
                }
            }
        }

        private List<T> Read()
        {
            return File.Exists( file ) ? JsonConvert.DeserializeObject<List<T>>( File.ReadAllText( file ) ) : new List<T>();
        }
    }
}
