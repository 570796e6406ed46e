// Stand-in for the company library Braroro.Elvovia.TC.Libs.Abstractions.Mapping: copies members by name.
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Mapping
{
    public interface IMapperResolver
    {
        T Map<T>( object source );
    }

    /// <summary>Maps by a JSON round trip: members of the same name are copied, the others left out.</summary>
    public class MapperResolver : IMapperResolver
    {
        public T Map<T>( object source )
        {
            return JsonConvert.DeserializeObject<T>( JsonConvert.SerializeObject( source ) );
        }
    }
}
