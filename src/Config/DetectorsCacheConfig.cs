/*
 * Binds the DetectorsCache section to IDetectorsCacheConfig: a flag enabling the adapter cache and
 * the device type string.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    [ConfigSection( "DetectorsCache" )]
    public class DetectorsCacheConfig: IDetectorsCacheConfig
    {
        public bool EnableAdapterCache { get; set; }
        public string DeviceType { get; set; }
    }
}
