// Stand-ins for the company libraries Braroro.Elvovia.TC.Omnia.Adapters.Utils (a real ICMP ping) and
// Braroro.Elvovia.Libs.Net.Ftp (a real FTP download through System.Net).
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.Adapters.Utils
{
    public enum PingerStatus { Unreachable, Reachable }

    public class Pinger
    {
        private readonly IPAddress address;
        private readonly Asset asset;
        private readonly int timeout;

        public Pinger( IPAddress address, Asset asset, int timeout )
        {
            this.address = address;
            this.asset = asset;
            this.timeout = timeout;
        }

        public event Action<PingerStatus, Asset> StatusRetrieved;

        /// <summary>Pings the address once and raises <see cref="StatusRetrieved"/> with the outcome.</summary>
        public async Task SendAsync()
        {
            var status = PingerStatus.Unreachable;
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync( address, timeout );
                status = reply.Status == IPStatus.Success ? PingerStatus.Reachable : PingerStatus.Unreachable;
            }
            catch ( PingException )
            {
                // the address cannot be reached at all
            }

            StatusRetrieved?.Invoke( status, asset );
        }
    }
}

namespace Braroro.Elvovia.Libs.Net.Ftp
{
    public class FtpConnection
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
    }

    public interface IFtpClient
    {
        void Connect( FtpConnection connection, int timeout );
        T Download<T>( string remoteFilePath );
    }

    public class FtpClient : IFtpClient
    {
        private FtpConnection connection;
        private int timeout;

        public void Connect( FtpConnection connection, int timeout )
        {
            this.connection = connection;
            this.timeout = timeout;
        }

        /// <summary>Downloads the file in binary mode; only byte[] is served.</summary>
        public T Download<T>( string remoteFilePath )
        {
            var server = new Uri( connection.Url.Contains( "://" ) ? connection.Url : "ftp://" + connection.Url );
            var uri = new UriBuilder( server ) { Port = connection.Port, Path = server.AbsolutePath.TrimEnd( '/' ) + "/" + remoteFilePath.TrimStart( '/' ) }.Uri;
#pragma warning disable SYSLIB0014 // FtpWebRequest is the framework's FTP client
            var request = (FtpWebRequest)WebRequest.Create( uri );
#pragma warning restore SYSLIB0014
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential( connection.Username, connection.Password );
            request.UseBinary = true;
            request.Timeout = timeout;
            using var response = request.GetResponse();
            using var data = new MemoryStream();
            response.GetResponseStream().CopyTo( data );
            return (T)(object)data.ToArray();
        }
    }
}
