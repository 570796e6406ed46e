/*
 * Puts an asset's alarm collection, GUID and type into one JSON body and posts it to the endpoint
 * named in the injected settings. A single HttpClient is shared by all instances.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Rest.Model;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Rest
{
    /// <summary>
    /// Posts alarms as JSON to the configured REST endpoint.
    /// </summary>
    public class OmniaServerRestClient : IOmniaServerRestClient
    {
        /// <summary>
        /// It is static, so connections are reused across calls and instances instead of a new
        /// client and socket for each post.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly IOmniaServerRestClientConfig config;

        public OmniaServerRestClient( IOmniaServerRestClientConfig config )
        {
            this.config = config ?? throw new ArgumentNullException( nameof( config ) );
        }

        /// <summary>
        /// Throws HttpRequestException when the endpoint answers with a non-success status.
        /// </summary>
        public async Task PostAlarmAsync( AlarmCollection alarm, string assetGuid, AssetType assetType )
        {
            // Newtonsoft's defaults apply here: AssetType is written as its number and null
            // members are kept.
            var body = JsonConvert.SerializeObject( new AlarmPostRequest { Alarms = alarm, AssetGuid = assetGuid, AssetType = assetType } );
            using var content = new StringContent( body, Encoding.UTF8, "application/json" );
            // The endpoint is read from the settings on each call, not cached.
            using var response = await HttpClient.PostAsync( config.OmniaRestEndpoint, content ).ConfigureAwait( false );
            response.EnsureSuccessStatusCode();
        }
    }
}
