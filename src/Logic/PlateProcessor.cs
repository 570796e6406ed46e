namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    using Encryption;
    using Braroro.Elvovia.Libs.Encryption;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
    using System;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Represents the plate processor.
    /// </summary>
    internal class PlateProcessor : IPlateProcessor
    {
        private const string EncryptionKey = "<encryption-key>";
        /// <summary>
        /// The same key and salt are used to encrypt and to decrypt plate hashes. Changing either
        /// value stops existing hashes from decrypting.
        /// </summary>
        private const string EncryptionSalt = "<encryption-salt>";

        private readonly IAESEncryption aesEncryption;
        private readonly IAES aes;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlateProcessor"/> class.
        /// </summary>
        /// <param name="aes">The aes param.</param>
        /// <param name="aesEncryption">The aesEncryption param.</param>
        public PlateProcessor(IAES aes, IAESEncryption aesEncryption)
        {
            this.aes = aes ?? throw new ArgumentNullException(nameof(aes));
            this.aesEncryption = aesEncryption ?? throw new ArgumentNullException(nameof(aesEncryption));
        }

        /// <inheritdoc/>
        public string EncryptPlate(string plateNumber)
        {
            if (string.IsNullOrWhiteSpace(plateNumber))
            {
                return null;
            }

            return this.aes.PlainTextEncryption(plateNumber);
        }

        /// <inheritdoc/>
        public string EncryptPlateWithSalt(string plateNumber)
        {
            if (string.IsNullOrWhiteSpace(plateNumber))
            {
                return null;
            }

            return this.aesEncryption.EncryptStringWithSalt(plateNumber, EncryptionKey, EncryptionSalt);
        }

        /// <inheritdoc/>
        public string EncryptPlateForSample(string plateNumber)
        {
            if (string.IsNullOrWhiteSpace(plateNumber))
            {
                return null;
            }

            return this.aesEncryption.Encrypt(plateNumber, EncryptionKey);
        }

        /// <inheritdoc/>
        public string GetDecryptedPlateTagFromOCR(byte[] decryptedOcrImage)
        {
            Logger.Debug($"Retrieved OCR image lenght: {decryptedOcrImage.Length} bytes");

            // The header length is a big-endian 16-bit value in bytes 4 and 5 (on a little-endian
            // host). For example, byte 4 = 0x01 and byte 5 = 0x2C give 300, so bytes 6 to 305 are
            // read. The image must hold at least 6 + length bytes.
            var headerLength = BitConverter.ToUInt16(new byte[2] { decryptedOcrImage[5], decryptedOcrImage[4] }, 0);

            // convert byte to string, split params
            var parameters = Encoding.ASCII.GetString(decryptedOcrImage, 6, headerLength).Split("\r\n").ToList();
            // The lines are KEY=VALUE pairs. The text after the first '=' of the S_PLATE_STRING
            // line is returned, or null when no such line exists.
            return parameters.Where(t => t.Split("=")[0] == "S_PLATE_STRING").FirstOrDefault()?.Split("=")[1];
        }

        /// <inheritdoc/>
        public string GetPlateRead(MessageData data)
        {
            // Order of sources: explicit plate text, then PLATE_HASH when there is no OCR image,
            // then the OCR header.
            if (!string.IsNullOrWhiteSpace(data.PlateString))
            {
                return data.PlateString;
            }

            // This means it is bridge configured
            // has configured plate hash, so needs to be encrypted in other way
            if (data.ImageOcr is null || data.ImageOcr.Length <= 1)
            {
                if (string.IsNullOrWhiteSpace(data.PlateHash))
                {
                    throw new ArgumentException("Cannot get plate read from received data");
                }

                return this.GetPlateReadFromPlateHash(data.PlateHash);
            }

            // Url Configured, image would be downloaded according to the name from the frame
            // The image name is already present in the message
            return this.GetDecryptedPlateTagFromOCR(data.DecryptedOcrImage);
        }

        /// <inheritdoc/>
        public string GetPlateReadFromPlateHash(string plateHash)
        {
            try
            {
                return this.aesEncryption.DecryptStringWithSalt(plateHash, EncryptionKey, EncryptionSalt);
            }
            catch (Exception ex)
            {
                // Every decryption failure surfaces as this one exception type, with the original
                // error attached.
                throw new InvalidOperationException("Cannot get plate read from PLATE_HASH received data", ex);
            }
        }
    }
}
