using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;


namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    internal interface IPlateProcessor
    {
        /// <summary>
        /// Encrypts the provided plate number.
        /// </summary>
        /// <param name="plateNumber"> The plate number string. </param>
        string EncryptPlate(string plateNumber);

        /// <summary>
        /// Encrypts the plate number with a salt.
        /// </summary>
        string EncryptPlateWithSalt(string plateNumber);

        /// <summary>
        /// Encrypts the provided plate number.
        /// </summary>
        /// <param name="plateNumber"> The plate number string. </param>
        string EncryptPlateForSample(string plateNumber);

        /// <summary>
        /// Gets the decrypted plate tag from the provided decrypted OCR image.
        /// </summary>
        /// <param name="decryptedOcrImage"> The decripted OCR image. </param>
        string GetDecryptedPlateTagFromOCR( byte[] decryptedOcrImage);

        /// <summary>
        /// Gets the plate read from the message retreived from the NetUIO.
        /// </summary>
        /// <param name="retrievedData"> The data retrieved from the NetUIO. </param>
        string GetPlateRead( MessageData retrievedData);

        /// <summary>
        /// Gets the plate read from the plate hashed.
        /// </summary>
        /// <param name="plateHash"> The plate hash retreived from the NetUIO. </param>
        string GetPlateReadFromPlateHash( string plateHash );
    }
}
