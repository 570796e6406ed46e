/*
 * Read-only contract exposing the Omnia REST endpoint string.
 */
namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    public interface IOmniaServerRestClientConfig
    {
        string OmniaRestEndpoint { get; }
    }
}
