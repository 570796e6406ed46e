using System;
using System.Globalization;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel
{
    /// <summary>
    /// Class that represents the data collected in the messages reveived from the NetUIO. 
    /// </summary>
    public class MessageData
    {
        /// <summary>
        /// Every message is tied to the address it came from; a null address throws
        /// ArgumentNullException.
        /// </summary>
        public MessageData(string address)
        {
            Address = address ?? throw new ArgumentNullException( nameof( address ) );
        }


        public string Address { get; }

        /// <summary>
        /// Hash used to encrypt the plate.
        /// </summary>
        public string PlateHash { get; set; }

        /// <summary>
        /// License plate image identifier.
        /// </summary>
        public string Imageid { get; set; }

        /// <summary>
        /// Encrypted OCR image captured by the camera.
        /// </summary>
        public byte[] EncryptedOcrImage { get; set; }

        /// <summary>
        /// Decrypted context image captured by the camera.
        /// </summary>
        public byte[] DecryptedContextImage { get; set; }

        /// <summary>
        /// Decrypted license plate captured by the camera.
        /// </summary>
        public string DecryptedPlate { get; set; }

        /// <summary>
        /// Transit identifier.
        /// </summary>
        public int TransitId { get; set; }

        /// <summary>
        /// OCR image captured by the camera.
        /// </summary>
        public byte[] ImageOcr { get; set; }

        /// <summary>
        /// Context image captured by the camera.
        /// </summary>
        public byte[] ImageCtx { get; set; }

        /// <summary>
        /// Plate captured by the camera.
        /// </summary>
        public string Plate { get; set; }

        /// <summary>
        /// License plate as string captured by the camera.
        /// </summary>
        public string PlateString { get; set; }

        /// <summary>
        /// Vehicle type captured by the camera.
        /// </summary>
        public string VehicleType { get; set; }

        /// <summary>
        /// Timestamp date captured by the camera.
        /// </summary>
        /// <remarks>
        /// Format: yyyy-MM-dd, e.g: 2019-04-01.
        /// </remarks>
        public string Date { get; set; }

        /// <summary>
        /// Timestamp Time captured by the camera.
        /// </summary>
        /// <remarks>
        /// Format: HH-mm-ss-fff, e.g: 08-09-10-011.
        /// </remarks>
        public string Time { get; set; }

        /// <summary>
        /// Lane Id captured by the camera.
        /// </summary>
        public int LaneId { get; set; }

        /// <summary>
        /// Path where the image is saved.
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// Image name captured by the camera.
        /// </summary>
        public string ImageName { get; set; }

        /// <summary>
        /// Image's context name captured by the camera.
        /// </summary>
        public string ImageNameCtx { get; set; }

        /// <summary>
        /// Duration captured by digital input on index 0.
        /// </summary>
        public int In0Duration { get; set; }

        /// <summary>
        /// Duration captured by digital input on index 1.
        /// </summary>
        public int In1Duration { get; set; }

        /// <summary>
        /// Duration captured by digital input on index 2.
        /// </summary>
        public int In2Duration { get; set; }

        /// <summary>
        /// Duration captured by digital input on index 3.
        /// </summary>
        public int In3Duration { get; set; }

        /// <summary>
        /// Duration captured by digital input on index 4.
        /// </summary>
        public int In4Duration { get; set; }

        /// <summary>
        /// Duration captured by digital input on index 5.
        /// </summary>
        public int In5Duration { get; set; }

        /// <summary>
        /// Plate number max X detected by the camera.
        /// </summary>
        public long OrigPlateMaxX { get; set; }

        /// <summary>
        /// Plate number max Y detected by the camera.
        /// </summary>
        public long OrigPlateMaxY { get; set; }

        /// <summary>
        /// Plate number min X detected by the camera.
        /// </summary>
        public long OrigPlateMinX { get; set; }

        /// <summary>
        /// Plate number min Y detected by the camera.
        /// </summary>
        public long OrigPlateMinY { get; set; }

        /// <summary>
        /// Plate number country detected by the camera.
        /// </summary>
        public string PlateCountry { get; set; }

        /// <summary>
        /// Encripted context image.
        /// </summary>
        public byte[] EncryptedContextImage { get; set; }

        /// <summary>
        /// Decrypted ocr image.
        /// </summary>
        public byte[] DecryptedOcrImage { get; set; }

        /// <summary>
        /// Confidence level of the recognized plate.
        /// </summary>
        public int Confidence { get; set; }
       
        #region Calculated properties 

        /// <summary>
        /// Returns the file name where the OCR image is saved.
        /// </summary>
        public string DownloadFile
        {
            // Returns null when the name, date or time is missing. For example, Date "2019-04-01",
            // Time "08-09-10-011" and ImageName "img" give "2019-04-01/08/img.aes": the date
            // folder, then the two-digit hour folder.
            get
            {
                if (string.IsNullOrWhiteSpace(ImageName) ||
                    string.IsNullOrWhiteSpace(Date) ||
                    string.IsNullOrWhiteSpace(Time))
                {
                    return null;
                }

                // Time.Substring(0, 2) assumes the time has at least two characters, so a shorter
                // time throws.
                return Date + "/" + Time.Substring(0, 2) + "/" + ImageName + ".aes";
            }
        }


        /// <summary>
        /// Returns the time stamp of the measurement taken.
        /// </summary>
        public DateTime? TimeStamp
        {
            // Returns null when either part is missing. Values that do not follow the documented
            // formats make ParseExact throw FormatException.
            get
            {
                if (string.IsNullOrWhiteSpace(Date) ||
                    string.IsNullOrWhiteSpace(Time))
                {
                    return null;
                }

                // For example, "2019-04-01" and "08-09-10-011" parse to 08:09:10.011 on 1 April
                // 2019.
                return DateTime.ParseExact(Date + " " + Time, "yyyy-MM-dd HH-mm-ss-fff", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Duration captured by the camera given an index of the digital input.
        /// </summary>
        public int CheckViolation(int violationToCheck)
        {
            // Only indexes 0 to 5 map to a digital input; any other index reads as 0, the same as
            // no duration.
            int result;

            switch (violationToCheck)
            {
                case 0:
                    result = In0Duration;
                    break;
                case 1:
                    result = In1Duration;
                    break;
                case 2:
                    result = In2Duration;
                    break;
                case 3:
                    result = In3Duration;
                    break;
                case 4:
                    result = In4Duration;
                    break;
                case 5:
                    result = In5Duration;
                    break;
                default:
                    result = 0;
                    break;
            }

            return result;
        }
        #endregion Calculated properties
    }
}
