/*
 * Derives an AES key and IV from the cameras' "Default" password and a salt, then runs AES in CBC
 * mode. Create is the step every method shares. DecryptWithNoSalt passes it an empty salt.
 * ImageAESEncryption passes 8 fresh random bytes and puts the header and that salt in front of the
 * ciphertext, so a reader can derive the same key. PlainTextEncryption wraps that for text.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Encryption
{
    /// <summary>
    /// AES-128-CBC with PKCS7 padding, keyed by the cameras' "Default" password.
    /// </summary>
    public class AES : IAES
    {
        private const string SaltHeader = "Salted__";
        private readonly byte[] password;

        public AES( ICamerasConfig config )
        {
            // The password is read once here, so a change in the settings takes effect only when a
            // new instance is built.
            password = ( config ?? throw new ArgumentNullException( nameof( config ) ) ).GetPassword( "Default" );
        }

        public byte[] DecryptWithNoSalt( byte[] data )
        {
            using var aes = Create( Array.Empty<byte>(), out var iv );
            // DecryptCbc strips the PKCS7 padding and throws CryptographicException when the
            // padding does not check out, for example under a wrong password.
            return aes.DecryptCbc( data, iv );
        }

        public byte[] ImageAESEncryption( byte[] data )
        {
            var salt = RandomNumberGenerator.GetBytes( 8 );
            using var aes = Create( salt, out var iv );
            // A 20-byte input pads to 32 bytes of ciphertext, so the result is 8 + 8 + 32 = 48
            // bytes.
            return Encoding.ASCII.GetBytes( SaltHeader ).Concat( salt ).Concat( aes.EncryptCbc( data, iv ) ).ToArray();
        }

        public string PlainTextEncryption( string text )
        {
            return Convert.ToBase64String( ImageAESEncryption( Encoding.UTF8.GetBytes( text ) ) );
        }

        /// <summary>
        /// EVP_BytesToKey with MD5 and one round: the key is MD5(password + salt), the IV is
        /// MD5(key + password + salt).
        /// </summary>
        private Aes Create( byte[] salt, out byte[] iv )
        {
            var passwordAndSalt = password.Concat( salt ).ToArray();
            var key = MD5.HashData( passwordAndSalt );
            iv = MD5.HashData( key.Concat( passwordAndSalt ).ToArray() );
            var aes = Aes.Create();
            // The IV is left unset on the object because EncryptCbc and DecryptCbc take it as an
            // argument.
            aes.Key = key;
            return aes;
        }
    }
}
