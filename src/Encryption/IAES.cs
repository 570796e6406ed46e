namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Encryption
{
    /// <summary>
    /// Encryption of the cameras' images and plates with the cameras' password, in the format of
    /// OpenSSL's "enc" command (AES-128-CBC, key and IV from the password by EVP_BytesToKey with MD5).
    /// </summary>
    public interface IAES
    {
        /// <summary>
        /// Decrypts what a camera wrote, encrypted without salt.
        /// </summary>
        byte[] DecryptWithNoSalt( byte[] data );

        /// <summary>
        /// Encrypts with a random salt: "Salted__", the 8 salt bytes, then the ciphertext.
        /// </summary>
        byte[] ImageAESEncryption( byte[] data );

        /// <summary>
        /// Base64 of the salted encryption of the UTF-8 text.
        /// </summary>
        string PlainTextEncryption( string text );
    }
}
