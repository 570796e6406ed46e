namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    /// <summary>
    /// Defines configurations related to the Cameras.
    /// </summary>
    public interface ICamerasConfig
    {
        /// <summary>
        /// The port where IP cameras is listening for incoming connections.
        /// </summary>
        int PortOnListening { get; }

        /// <summary>
        /// Returns the decryption password bytes for a detection unit, falling back to a default
        /// when the unit has none configured.
        /// </summary>
        byte[] GetPassword( string uid );

        /// <summary>
        /// Labels for the data codes used to process the messages from IP cameras.
        /// </summary>
        CameraDataCodes Codes { get; }
    }
}
