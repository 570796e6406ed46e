namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    using Encryption;
    using Braroro.Elvovia.Libs.Encryption;
    using Braroro.Elvovia.TC.Libs.Abstractions;
    using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Braroro.Elvovia.TC.Libs.DataModels;
    using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
    using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
    using System;

    /// <summary>
    /// Represent the image processor class.
    /// </summary>
    internal class ImageProcessor : IImageProcessor
    {
        private readonly IImageDownloader downloader;
        private readonly IAESEncryption aesEncryption;
        private readonly IAES aes;
        private readonly ICamerasConfig config;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageProcessor"/> class.
        /// </summary>
        /// <param name="downloader">The downloader param.</param>
        /// <param name="aesEncryption">The aesEncryption param.</param>
        /// <param name="aes">The aes param.</param>
        /// <param name="config">The config param.</param>
        public ImageProcessor(IImageDownloader downloader, IAESEncryption aesEncryption, IAES aes, ICamerasConfig config)
        {
            this.downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
            this.aesEncryption = aesEncryption ?? throw new ArgumentNullException(nameof(aesEncryption));
            this.aes = aes ?? throw new ArgumentNullException(nameof(aes));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Method for processing of context image.
        /// Retrieve image as DECRYPTED image. If image from RAW_DATA is requested, then read the Tattile camera settings and find desired
        /// Image from memory or FTP download.
        /// Return DECRYPTED image.
        /// </summary>
        /// <param name="asset">Represents the asset data.</param>
        /// <param name="imageCtx">The ImageCtx param.</param>
        /// <param name="downloadFile">Represents the context image save files.</param>
        /// <returns>Decrypted image Context.</returns>
        public byte[] GetDecryptedContextImage(Asset asset, byte[] imageCtx, string downloadFile)
        {
            // An image carried in the message always wins. The FTP download is tried only when the
            // message image is null or empty.
            if (!imageCtx.IsNullOrEmpty())
            {
                // Both the message image and the downloaded file are decrypted with the same
                // no-salt scheme.
                return this.DecryptContextImage(imageCtx);
            }

            // The image was not send by the client, so we need to download the image
            if (downloadFile == null)
            {
                Logger.Warn("Image download file not received in the TCP stream - cannot download the context image");
                return null;
            }

            // Any exception from the download or from reading the asset's FTP connection is logged
            // and becomes null.
            try
            {
                var image = this.downloader.Download(asset.GetFtpConnection(), downloadFile);
                if (image == null || image.Length == 0)
                {
                    Logger.Warn("It has been not possible to get the context image");
                    return null;
                }

                return this.DecryptContextImage(image);
            }
            catch (Exception e)
            {
                Logger.Warn("Unable to get Image", e);
            }

            return null;
        }

        /// <summary>
        /// Method for getting and enscripting of image read.
        /// Retrieves the number plate live image + ANPI (image that includes data needed to process the output) and encrypts is using AES128.
        /// </summary>
        /// <param name="asset">Represents the asset data.</param>
        /// <param name="imageOcr">The imageOcr param.</param>
        /// <returns>Encrypted Image Ocr.</returns>
        public byte[] EncryptImageOcr(Asset asset, byte[] imageOcr)
        {
            // The OCR image must be decryptable with the no-salt scheme. If decryption yields
            // nothing, the result is null rather than an encrypted empty array.
            if (imageOcr.IsNullOrEmpty())
            {
                return null;
            }

            var imageDecrypted = this.aes.DecryptWithNoSalt(imageOcr);
            if (imageDecrypted == null || imageDecrypted.Length == 0)
            {
                return null;
            }

            return this.aes.ImageAESEncryption(imageDecrypted);
        }

        /// <summary>
        /// Represent the method for encryption image for sample.
        /// </summary>
        /// <param name="image">The image param.</param>
        /// <returns>Encrypted image byte array.</returns>
        public byte[] EncryptImageForSample(byte[] image)
        {
            if (image.IsNullOrEmpty())
            {
                return null;
            }

            return this.aes.ImageAESEncryption(image);
        }

        /// <summary>
        /// Method for processing of context image.
        /// Retrieve image as DECRYPTED image. If image from RAW_DATA is requested, then read the Tattile camera settings and find desired
        /// Image from memory or FTP download.
        /// Return ENCRYPTED image using AES.
        /// </summary>
        /// <param name="asset">Represents the asset data.</param>
        /// <param name="imageCtx">The ImageCtx param.</param>
        /// <param name="downloadFile">Represent the image from download file.</param>
        /// <returns>Encrypted Context Image.</returns>
        public byte[] GetEncryptedContextImage(Asset asset, byte[] imageCtx, string downloadFile)
        {
            // Image content is already existing in TCP stream
            if (!imageCtx.IsNullOrEmpty())
            {
                // The message image is decrypted before it is re-encrypted, like the downloaded
                // file. Only a decryption that throws falls through to the download path.
                try
                {
                    return this.EncryptContextImage(this.aes.DecryptWithNoSalt(imageCtx));
                }
                catch (Exception e)
                {
                    Logger.Warn("Unable to Decrypted Image", e);
                }
            }

            if (downloadFile == null)
            {
                return null;
            }

            // The image was not send by the client, so we need to download the image
            var image = this.downloader.Download(asset.GetFtpConnection(), downloadFile);
            if (image.IsNullOrEmpty())
            {
                Logger.Debug($"Download image {downloadFile} is empty");
                return null;
            }

            // The downloaded file is decrypted before it is re-encrypted. Exceptions from this
            // decryption are not caught here and reach the caller.
            return this.EncryptContextImage(this.aes.DecryptWithNoSalt(image));
        }

        /// <summary>
        /// Method for processing Ocr image.
        /// Retrieve image as DECRYPTED image. If image from RAW_DATA is requested, then read the Tattile camera settings and find desired
        /// Image from memory or FTP download.
        /// Return DECRYPTED image.
        /// </summary>
        /// <param name="asset">Represents the asset data.</param>
        /// <param name="imageOcr">The imageOcr.</param>
        /// <param name="downloadFile">Represents the Ocr image save files.</param>
        /// <returns>DEcrypted Image Ocr.</returns>
        public byte[] GetDecryptedOcrImage(Asset asset, byte[] imageOcr, string downloadFile)
        {
            // Unlike the context image, the OCR path falls through to the FTP download when
            // decrypting the message image throws or yields an empty result.
            if (!imageOcr.IsNullOrEmpty())
            {
                try
                {
                    // Image content is already existing in TCP stream and should be encrypted using AES
                    var image = this.aes.DecryptWithNoSalt(imageOcr);

                    if (!image.IsNullOrEmpty())
                    {
                        return image;
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn("Unable to Decrypted Image", e);
                }
            }

            if (downloadFile == null)
            {
                return null;
            }

            // The image was not send by the client, so we need to download the image
            var imageDownload = this.downloader.Download(asset.GetFtpConnection(), downloadFile);
            if (imageDownload.IsNullOrEmpty())
            {
                Logger.Debug($"Download image {downloadFile} is empty");
                return null;
            }

            // Decryption errors here propagate to the caller. Only the message-image branch above
            // catches them.
            return this.aes.DecryptWithNoSalt(imageDownload);
        }

        /// <summary>
        /// A null or empty input gives null, with a warning, instead of calling the encryptor.
        /// </summary>
        private byte[] EncryptContextImage(byte[] imageCtx)
        {
            if (imageCtx.IsNullOrEmpty())
            {
                Logger.Warn("Decrypt Context Image Failed - Invalid image Ctx data");
                return null;
            }

            try
            {
                return this.aes.ImageAESEncryption(imageCtx);
            }
            catch (Exception e)
            {
                Logger.Warn("Unable to Decrypted Image", e);
            }

            return null;
        }

        /// <summary>
        /// Returns null on any decryption exception, so callers cannot tell a failed decryption
        /// from a missing image.
        /// </summary>
        private byte[] DecryptContextImage(byte[] imageCtx)
        {
            try
            {
                return this.aes.DecryptWithNoSalt(imageCtx);
            }
            catch (Exception e)
            {
                Logger.Warn("Unable to Decrypted Image", e);
            }

            return null;
        }
    }
}
