/*
 * Internal contract that returns a file's bytes fetched over a given FTP connection.
 */
using Braroro.Elvovia.Libs.Net.Ftp;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    internal interface IImageDownloader
    {
        byte[] Download( FtpConnection connection, string fileName );
    }
}
