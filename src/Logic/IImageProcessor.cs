/*
 * Internal contract for encrypting and decrypting camera images. The Get methods take the asset,
 * the image bytes and a download file name, while EncryptImageForSample needs only the image.
 */
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    internal interface IImageProcessor
    {
        byte[] GetEncryptedContextImage( Asset asset, byte[] imageCtx, string downloadFile );
        byte[] GetDecryptedOcrImage( Asset asset, byte[] imageOcr, string downloadFile );

        byte[] EncryptImageOcr( Asset asset, byte[] imageOcr );

        byte[] EncryptImageForSample( byte[] image );
        byte[] GetDecryptedContextImage( Asset asset, byte[] imageCtx, string downloadFile );
    }
}
