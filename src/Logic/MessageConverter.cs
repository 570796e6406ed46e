namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    using Braroro.Elvovia.TC.Libs.Abstractions;
    using Braroro.Elvovia.TC.Libs.DataModels;
    using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents the messages converter.
    /// </summary>
    internal class MessageConverter : IMessageConverter
    {
        private readonly IImageProcessor imageProcessor;
        private readonly IPlateProcessor plateProcessor;
        private readonly Encryption.IAES aes;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageConverter"/> class.
        /// </summary>
        /// <param name="imageProcessor">The imageProcessor param.</param>
        /// <param name="plateProcessor">The plateProcessor param.</param>
        /// <param name="aes">The aes param.</param>
        public MessageConverter(IImageProcessor imageProcessor, IPlateProcessor plateProcessor, Encryption.IAES aes)
        {
            this.imageProcessor = imageProcessor ?? throw new ArgumentNullException(nameof(imageProcessor));
            this.plateProcessor = plateProcessor ?? throw new ArgumentNullException(nameof(plateProcessor));
            this.aes = aes ?? throw new ArgumentNullException(nameof(aes));
        }

        /// <summary>
        /// Represent convert data to lpr transaction.
        /// </summary>
        /// <param name="data">The data param.</param>
        /// <param name="asset">The asset param.</param>
        /// <param name="timeStamp">The timeStamp param.</param>
        /// <returns>Lpr transaction type.</returns>
        public LprTransaction ConvertToLpr(MessageData data, Asset asset, DateTime timeStamp)
        {
            // Transaction time is taken from the clock in UTC. Detection time is the camera
            // timestamp exactly as passed in.
            return new LprTransaction()
            {
                CameraId = asset.ExternalId,
                TransactionId = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                DetectionDateTime = timeStamp,
                OrigPlateMaxX = data.OrigPlateMaxX,
                OrigPlateMaxY = data.OrigPlateMaxY,
                OrigPlateMinX = data.OrigPlateMinX,
                OrigPlateMinY = data.OrigPlateMinY,
                Confidence = data.Confidence,
                PlateType = data.VehicleType,
                Country = data.PlateCountry,
                TransactionDateTime = Clock.Now.ToUniversalTime(),
                PlateNumber = !string.IsNullOrWhiteSpace(data.PlateString) ? this.plateProcessor.EncryptPlate(data.PlateString) : string.Empty,
                ImageOcr = data.ImageOcr is null || data.ImageOcr.Length <= 1 ? null : this.aes.ImageAESEncryption(this.aes.DecryptWithNoSalt(data.ImageOcr)),
                EncryptedContextImage = data.ImageCtx is null || data.ImageCtx.Length <= 1 ? null : this.aes.ImageAESEncryption(this.aes.DecryptWithNoSalt(data.ImageCtx)),
            };
        }

        /// <summary>
        /// Represent convert data to violation.
        /// </summary>
        /// <param name="data">The data param.</param>
        /// <param name="asset">The asset param.</param>
        /// <param name="timeStamp">The timeStamp param.</param>
        /// <returns>Measurement type.</returns>
        public Measurement ConvertToViolation(MessageData data, Asset asset, DateTime timeStamp)
        {
            // Every sample must have a value, or an ArgumentException aborts the whole violation.
            // So a violation needs the decrypted plate, the decrypted OCR image and the decrypted
            // context image.
            return new Measurement()
            {
                AssociatedAsset = asset.Uid,
                MeasurementTime = Clock.Now,
                Type = MeasurementType.TrafficSurveillance,
                Samples = new List<Sample>()
                { // Decrypt Plte
                  new Sample()
                  {
                      // The violation plate uses keyed encryption without salt. The plate read
                      // uses salted encryption and the transaction uses PlainTextEncryption, so
                      // consumers must decrypt each output with its matching scheme.
                      Origin = new DataSource(DataSourceType.Sampler, "TATTILE"),
                      Type = new SampleTypeInfo(SampleType.LicensePlateText),
                      Value = this.plateProcessor.EncryptPlateForSample(data.DecryptedPlate) ?? throw new ArgumentException("Decrypt plate is null"),
                      SampleTime = timeStamp,
                      Accuracy = 100,
                  },

                  // Ocr encounted Image
                  new Sample()
                  {
                      Origin = new DataSource(DataSourceType.Sampler, "TATTILE"),
                      Type = new SampleTypeInfo( SampleType.LicensePlateImage),
                      Value = this.imageProcessor.EncryptImageForSample(data.DecryptedOcrImage) ?? throw new ArgumentException("Ocr Image is null"),
                      SampleTime = timeStamp,
                      Accuracy = 100,
                  },

                  // Encoded Image
                  new Sample()
                  {
                      Origin = new DataSource(DataSourceType.Sampler, "TATTILE"),
                      Type = new SampleTypeInfo(SampleType.ContextImage),
                      Value = this.imageProcessor.EncryptImageForSample(data.DecryptedContextImage) ?? throw new ArgumentException("Context Image is null"),
                      SampleTime = timeStamp,
                      Accuracy = 100,
                  },
                },
            };
        }

        /// <summary>
        /// Represent convert data to plateread.
        /// </summary>
        /// <param name="data">The data param.</param>
        /// <param name="asset">The asset param.</param>
        /// <param name="timeStamp">The timeStamp param.</param>
        /// <returns>Measurement type.</returns>
        public Measurement ConvertToPlateMeasurement(MessageData data, Asset asset, DateTime timeStamp)
        {
            // MeasurementTime comes from the local clock, while the sample time is converted to
            // UTC.
            return new Measurement()
            {
                AssociatedAsset = asset.Uid,
                MeasurementTime = Clock.Now,
                Type = MeasurementType.LicensePlateReadingEvent,
                Samples = new List<Sample>()
                { // Decrypt Plate
                  new Sample()
                  {
                      // Throws when PlateString is blank, because EncryptPlateWithSalt returns
                      // null for it.
                      Origin = new DataSource(DataSourceType.Sampler, "TATTILE"),
                      Type = new SampleTypeInfo(SampleType.LicensePlateText),
                      Value = this.plateProcessor.EncryptPlateWithSalt(data.PlateString) ?? throw new ArgumentException("Decrypted Plate is null"),
                      SampleTime = timeStamp.ToUniversalTime(),
                      Accuracy = 100,
                      Geometry = asset.Geometry,
                  },
                },
            };
        }
    }
}
