/*
 * Binds the OmniaMappingConfiguration section to its interface; the only value it carries is the
 * device type string.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    [ConfigSection( "OmniaMappingConfiguration" )]
    public class OmniaMappingConfiguration: IOmniaMappingConfiguration
    {
        public string DeviceType { get; set; }
    }
}
