/*
 * Read-only contract exposing the device type used for Omnia mapping.
 */
namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    public interface IOmniaMappingConfiguration
    {
        string DeviceType { get; }
    }
}
