/*
 * Binds the OmniaServerRestClientConfig section to its interface; the only value it carries is the
 * Omnia REST endpoint string.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    [ConfigSection( "OmniaServerRestClientConfig" )]
    public class OmniaServerRestClientConfig: IOmniaServerRestClientConfig
    {
        public string OmniaRestEndpoint { get; set; }
    }
}
