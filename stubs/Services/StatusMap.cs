// Stand-in for the company library Braroro.Elvovia.TC.Libs.StatusMap, in place of the asset registry:
// the assets are read from a JSON file (a path relative to the program's folder; sample data in stubs/assets.json) at each call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IStatusMap
    {
        IAssetStatusMap Asset { get; }
    }

    public interface IAssetStatusMap
    {
        IEnumerable<Asset> GetAll( DeviceKey deviceKey );
        IEnumerable<Asset> GetAll( AssetType type );

        /// <summary>The asset with this external key, or null.</summary>
        Asset Get( string externalKey );
    }

    public class FileStatusMap : IStatusMap, IAssetStatusMap
    {
        private readonly string assetsFile;

        public FileStatusMap( string assetsFile )
        {
            this.assetsFile = Path.GetFullPath( assetsFile, AppContext.BaseDirectory );
        }

        public IAssetStatusMap Asset => this;

        public IEnumerable<Asset> GetAll( DeviceKey deviceKey ) => Read().Where( a => a.DeviceKey == deviceKey ).ToList();

        public IEnumerable<Asset> GetAll( AssetType type ) => Read().Where( a => a.Type == type ).ToList();

        public Asset Get( string externalKey ) => Read().FirstOrDefault( a => a.ExternalKey == externalKey );

        private List<Asset> Read() => JsonConvert.DeserializeObject<List<Asset>>( File.ReadAllText( assetsFile ) );
    }
}
