namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    public interface IDetectorsCacheConfig
    {
        /// <summary>
        /// Enables the use of file cache to store and fallback on detection conversations (UID->ID).
        /// </summary>
        bool EnableAdapterCache { get; }

        /// <summary>
        /// The device type of detection units sent to middleware, i.e TattileFHD, Traficon.
        /// </summary>
        string DeviceType { get; }
    }
}
