/*
 * Creates an OrchestratorClient after probing the server's OData metadata endpoint; the
 * api-supported-versions header of that response becomes the client's version manager. The
 * returned client has no settings until GetSettingsAsync is called on it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Configuration;
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Service.Utils;

namespace UiPath.Service.Orchestrator.Clients
{
    internal class OrchestratorClientFactory
    {
        private const string _odataMetadataUrl = "/odata/$metadata";

        public async static Task<IOrchestratorClient> GetClientAsync(string configurationUrl, CancellationToken ct)
        {
            // Sets the process-wide ServicePointManager connection limit to 100 each time a client
            // is requested.
            ServicePointManager.DefaultConnectionLimit = 100;
            var version = await GetVersionAsync(configurationUrl, ct);
            return new OrchestratorClient(version);
        }
        private async static Task<IOrchestratorVersion> GetVersionAsync(string orchestratorUrl, CancellationToken ct)
        {
            var versionUrl = orchestratorUrl.TrimEnd('/') + _odataMetadataUrl;

            // A separate HttpClient with the shorter timeout serves only this probe and is
            // disposed afterwards. A non-success status or a missing version header throws, and
            // then no client is returned.
            using (var client = new HttpClient(new HttpLoggingHandler()) { Timeout = TimeSpan.FromMilliseconds(MachineConfiguration.ShortDefaultTimeout) })
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, new Uri(versionUrl)))
            using (var responseMessage = await client.SendAsync(requestMessage, ct))
            {
                await responseMessage.OrchestratorEnsureStatusCode();

                var orchVersion = new OrchestratorVersion();
                orchVersion.Init(responseMessage.Headers);
                return orchVersion;
            }
        }
    }
}
