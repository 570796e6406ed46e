// Stand-ins for the company libraries Braroro.Elvovia.Libs.Encryption (real AES through
// System.Security.Cryptography, Base64 text) and Braroro.Elvovia.Libs.Serialization.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Braroro.Elvovia.Libs.Encryption
{
    public interface IAESEncryption
    {
        string EncryptStringWithSalt( string text, string key, string salt );
        string DecryptStringWithSalt( string text, string key, string salt );
        string Encrypt( string text, string key );
    }

    public class AESEncryption : IAESEncryption
    {
        /// <summary>AES-256-CBC with key and IV derived from the key and salt (PBKDF2), so the same text gives the same result.</summary>
        public string EncryptStringWithSalt( string text, string key, string salt )
        {
            using var aes = Create( key, salt, out var iv );
            return Convert.ToBase64String( aes.EncryptCbc( Encoding.UTF8.GetBytes( text ), iv ) );
        }

        public string DecryptStringWithSalt( string text, string key, string salt )
        {
            using var aes = Create( key, salt, out var iv );
            return Encoding.UTF8.GetString( aes.DecryptCbc( Convert.FromBase64String( text ), iv ) );
        }

        /// <summary>AES-256-CBC with the SHA-256 of the key and a random IV written before the ciphertext.</summary>
        public string Encrypt( string text, string key )
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData( Encoding.UTF8.GetBytes( key ) );
            var iv = RandomNumberGenerator.GetBytes( 16 );
            return Convert.ToBase64String( iv.Concat( aes.EncryptCbc( Encoding.UTF8.GetBytes( text ), iv ) ).ToArray() );
        }

        private static Aes Create( string key, string salt, out byte[] iv )
        {
            var bytes = Rfc2898DeriveBytes.Pbkdf2( key, Encoding.UTF8.GetBytes( salt ), 10000, HashAlgorithmName.SHA256, 48 );
            var aes = Aes.Create();
            aes.Key = bytes[..32];
            iv = bytes[32..];
            return aes;
        }
    }
}

namespace Braroro.Elvovia.Libs.Serialization
{
    /// <summary>The adapter takes one but calls nothing on it.</summary>
    public interface IJsonSerializer
    {
    }

    public class JsonSerializer : IJsonSerializer
    {
    }
}
