namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    using Braroro.Elvovia.Libs.Net.Ftp;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using System;

    /// <summary>
    /// Represents the FTP image download logic.
    /// </summary>
    internal class ImageDownloader : IImageDownloader
    {
        private readonly IFtpClient ftpClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageDownloader"/> class.
        /// </summary>
        /// <param name="ftpClient">The ftpClient param.</param>
        public ImageDownloader(IFtpClient ftpClient)
        {
            this.ftpClient = ftpClient ?? throw new ArgumentNullException(nameof(ftpClient));
        }

        /// <summary>
        /// Download the image from the data source defined by the parameter.
        /// </summary>
        /// <param name="connection">Download connection data.</param>
        /// <param name="fileName">Image file name to download.</param>
        /// <returns>Byte array of the image.</returns>
        public byte[] Download(FtpConnection connection, string fileName)
        {
            // Missing URL, username or password skips the connection attempt entirely. Callers
            // only ever get null back for this case, never an exception.
            if (connection.Url == null || connection.Username == null || connection.Password == null)
            {
                Logger.Warn("Invalid FTP parameters");
            }
            else
            {
                try
                {
                    // Connect and download failures are both caught below and turned into a null
                    // result.
                    this.ftpClient.Connect(connection, 20000);
                    return this.ftpClient.Download<byte[]>(remoteFilePath: fileName);
                }
                catch (Exception)
                {
                    Logger.Warn("Invalid FTP parameters");
                }
            }

            // Null stands for "no image". Every failure path ends here.
            return null;
        }
    }
}
