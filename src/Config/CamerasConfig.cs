using System.Collections.Generic;
using System.Text;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    /// <summary>
    /// Numeric codes that identify each field in the messages from IP cameras; each property names
    /// the MessageData field it fills.
    /// </summary>
    public class CameraDataCodes
    {
        public int ImageOcr { get; set; }
        public int ImageCtx { get; set; }
        public int Plate { get; set; }
        public int PlateString { get; set; }
        public int Date { get; set; }
        public int TIMEDataCode { get; set; }
        public int LaneId { get; set; }
        public int ImagePath { get; set; }
        public int ImageName { get; set; }
        public int ImageNameCtx { get; set; }
        public int In0Duration { get; set; }
        public int In1Duration { get; set; }
        public int In2Duration { get; set; }
        public int In3Duration { get; set; }
        public int In4Duration { get; set; }
        public int In5Duration { get; set; }
        public int PlateHash { get; set; }
        public int Imageid { get; set; }
        public int OrigPlateMaxX { get; set; }
        public int OrigPlateMaxY { get; set; }
        public int OrigPlateMinX { get; set; }
        public int OrigPlateMinY { get; set; }
        public int TransitId { get; set; }
        public int PlateCountry { get; set; }
        public int OcrScore { get; set; }
        public int VehicleType { get; set; }
    }
    /// <summary>
    /// Defines configurations related to the Cameras.
    /// </summary>
    [ConfigSection( "Cameras" )]
    public class CamerasConfig: ICamerasConfig
    {
        /// <summary>
        /// The port where IP cameras is listening for incoming connections.
        /// </summary>
        public int PortOnListening { get; set; }

        /// <summary>
        /// Decryption password(s) provided by Tattile.
        /// </summary>
        /// <remarks>
        /// The key refers to a Camera UID, i.e, DU1, DU2, and the value refers to its respective decryption password. 
        /// </remarks>
        public Dictionary<string, string> Passwords { get; set; }

        /// <summary>
        /// Labels for the data codes used to process the messages from IP cameras.
        /// </summary>
        public CameraDataCodes Codes { get; set; }

        /// <summary>
        /// IP address whose stream traffic is logged.
        /// </summary>
        public string IpOnLogging { get; set; }

        public bool EnableStreamReaderLog { get; set; }

        public bool EnableStreamCounterLog { get; set; }

        /// <summary>
        /// Gets the camera password from the config file if the camera exists, othewise the default password.
        /// </summary>
        /// <param name="uid">The detection unit Uid. </param>
        /// <returns>The password bytes.</returns>
        public byte[] GetPassword( string uid )
        {
            if ( !Passwords.TryGetValue(uid, out var password) )
            {
                // try to get the default value
                if ( !Passwords.TryGetValue( "Default", out password ) )
                {
                    return Constants.CamerasDefaultPassword;
                }

                return Encoding.UTF8.GetBytes( password );
            }

            return Encoding.UTF8.GetBytes( password );
        }
    }
}
