using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Tests
{
    /// <summary>
    /// A camera: framed records over TCP, images encrypted as the cameras do
    /// (openssl enc -aes-128-cbc -nosalt -md md5 with the "Default" password of src/appsettings.json).
    /// </summary>
    internal static class Camera
    {
        public const string Password = "camera";
        public const string Plate = "AB123CD";
        public static readonly byte[] ContextImage = Encoding.ASCII.GetBytes( "context picture of the vehicle" );

        public static byte[] Encrypt( byte[] data ) => Crypt( data, Array.Empty<byte>(), true );

        /// <summary>Reads what the adapter writes: "Salted__", the salt, then the ciphertext.</summary>
        public static byte[] Decrypt( byte[] salted ) => Crypt( salted[16..], salted[8..16], false );

        public static string DecryptText( object base64 ) => Encoding.UTF8.GetString( Decrypt( Convert.FromBase64String( (string)base64 ) ) );

        private static byte[] Crypt( byte[] data, byte[] salt, bool encrypt )
        {
            var material = Encoding.UTF8.GetBytes( Password ).Concat( salt ).ToArray();
            var key = MD5.HashData( material );
            var iv = MD5.HashData( key.Concat( material ).ToArray() );
            using var aes = Aes.Create();
            aes.Key = key;
            return encrypt ? aes.EncryptCbc( data, iv ) : aes.DecryptCbc( data, iv );
        }

        /// <summary>A decrypted OCR image: 4 bytes, the header's length (big-endian), the header lines, the picture.</summary>
        public static byte[] OcrImage( string plate )
        {
            var header = Encoding.ASCII.GetBytes( $"S_DATE=2026-12-13\r\nS_PLATE_STRING={plate}\r\nS_COUNTRY=ITA" );
            return new byte[] { 0xFF, 0xD8, 0, 0, (byte)( header.Length >> 8 ), (byte)header.Length }.Concat( header ).Concat( new byte[] { 1, 2, 3 } ).ToArray();
        }

        public static (int, byte[]) Text( int code, string value ) => (code, Encoding.UTF8.GetBytes( value ));

        public static (int, byte[]) Number( int code, int value ) => (code, BitConverter.GetBytes( value ));

        /// <summary>A record with all a plate transaction needs, on the given lane, with a violation on input 1 when asked.</summary>
        public static byte[] FullRecord( CameraDataCodes codes, int lane = 1, string plate = Plate, int violation = 0 )
        {
            var fields = new[]
            {
                Number( codes.TransitId, 7 ), Text( codes.PlateCountry, "ITA" ), Text( codes.Date, "2026-12-13" ),
                Text( codes.TIMEDataCode, "08-09-10-011" ), Text( codes.VehicleType, "CAR" ), Number( codes.LaneId, lane ),
                Number( codes.OcrScore, 90 ), Text( codes.ImageName, "img" ), Number( codes.In1Duration, violation ),
                (codes.ImageOcr, Encrypt( OcrImage( "AB123CD" ) )), (codes.ImageCtx, Encrypt( ContextImage )),
            };
            return Record( plate == null ? fields : fields.Append( Text( codes.PlateString, plate ) ).ToArray() );
        }

        /// <summary>A frame as CamerasListener reads it: 20 header bytes, the block size, then code, size and padded data per field.</summary>
        public static byte[] Record( params (int Code, byte[] Data)[] fields )
        {
            var block = new MemoryStream();
            foreach ( var (code, data) in fields )
            {
                block.Write( BitConverter.GetBytes( code ) );
                block.Write( BitConverter.GetBytes( data.Length ) );
                block.Write( data );
                block.Write( new byte[( 4 - data.Length % 4 ) % 4] );
            }

            var frame = new MemoryStream();
            frame.Write( new byte[20] );
            frame.Write( BitConverter.GetBytes( (int)block.Length ) );
            block.WriteTo( frame );
            return frame.ToArray();
        }

        public static async Task<TcpClient> ConnectAsync( int port, string from = "127.0.0.1" )
        {
            var client = new TcpClient( new IPEndPoint( IPAddress.Parse( from ), 0 ) );
            await client.ConnectAsync( IPAddress.Loopback, port );
            return client;
        }

        public static async Task SendAsync( int port, params byte[][] records )
        {
            using var client = await ConnectAsync( port );
            foreach ( var record in records )
            {
                await client.GetStream().WriteAsync( record );
            }
        }
    }
}
