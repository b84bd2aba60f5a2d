/*
 * Talks to the Orchestrator server over HTTP for the robots on this machine: it loads service
 * settings, fetches robot mappings and associated processes, posts heartbeats, job states and
 * logs, and acquires or releases licenses. Every call goes through one static HttpClient shared by
 * all instances. Requests are assembled by BuildRequest, and each response is checked by
 * OrchestratorEnsureStatusCode, which throws on a non-success status. GetSettingsAsync fills
 * _settings, and the other calls take their base URLs from it, so it has to run first. The
 * injected version manager decides which endpoint SubmitJobStateAsync uses and whether license
 * calls are sent at all.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Net.Http;
using System.Linq;

using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using UiPath.Configuration;
using UiPath.Service.Orchestrator.Models;
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Orchestrator.Impl;
using UiPath.Shared;
using UiPath.Service.Utils;
using System.Net.Http.Headers;
using UiPath.Service.Orchestrator.Interfaces;
using System.Net;
using UiPath.Models;

namespace UiPath.Service.Orchestrator.Clients
{

    public class OrchestratorClient : IOrchestratorClient
    {
        /// <summary>
        /// Holds the server's service settings as a name/value map that ignores case; each typed
        /// property reads one server key, and a key that was never received returns null after a
        /// trace warning.
        /// </summary>
        protected class OrchestratorSettings : IOrchestratorSettings
        {
            private Dictionary<string, string> _settings;
            public OrchestratorSettings()
            {
                _settings = new Dictionary<string, string>();

                // The hub name defaults to SignalrEventHub; GetSettingsAsync adds the server's
                // keys after construction, so a NotificationHubName sent by the server replaces
                // this default.
                AddSetting("NotificationHubName", "SignalrEventHub");
            }

            /// <summary>
            /// Each property reads one key through GetSetting, so the names here must match the
            /// server's keys apart from case; for example, QueuesUrl reads QueuesSvcUrl.
            /// </summary>
            public string SignalRHubUrl => GetSetting("NotificationHubUrl");
            public string SignalRHubName => GetSetting("NotificationHubName");

            public string LoggingUrl => GetSetting("LoggingUrl");

            public string DeploymentUrl => GetSetting("DeploymentUrl");
            public string NugetApiKey => GetSetting("NuGetServiceApiKey");
            public string ActivitiesFeed => GetSetting("ActivitiesFeed");

            public string MonitoringUrl => GetSetting("MonitoringUrl");

            public string ConfigurationUrl => GetSetting("ConfigurationUrl");

            public string QueuesUrl => GetSetting("QueuesSvcUrl");
            public string LicenseKey => GetSetting("LicenseKey");

            public void AddSetting(string name, string value)
            {
                // Keys are lowercased so lookups ignore case: a server key "MonitoringURL" is
                // found by GetSetting("MonitoringUrl"). Adding a name again overwrites the earlier
                // value.
                _settings[name.ToLower()] = value;
            }

            public string GetSetting(string name)
            {
                if (_settings == null)
                    return null;

                if (_settings.ContainsKey(name.ToLower()))
                    return _settings[name.ToLower()];

                Trace.TraceWarning(name + " setting is not present!");
                return null;
            }

            public static Uri GetUri(string baseAddress, string uriPart)
            {
                baseAddress = baseAddress.TrimEnd('/') + "/";
                uriPart = uriPart.TrimStart('/');
                return new Uri(new Uri(baseAddress), uriPart);
            }
        }

        /// <summary>
        /// Relative paths joined by GetUri to a base URL from the settings; the {0} and {1}
        /// placeholders are filled with string.Format.
        /// </summary>
        private const string _settingsUrl = "odata/Settings/UiPath.Server.Configuration.OData.GetServicesSettings";
        private const string _getRobotMappingsUrl = "api/robotsservice/GetRobotMappings?licenseKey='{0}'&machineName='{1}'";
        private const string _getAssociatedProcessesUrl = "api/robotsservice/GetAssociatedProcesses?robotKey={0}";

        private const string _submitHeartbeatUrl = "api/robotsservice/SubmitHeartbeat";
        private const string _submitJobStateUrl = "api/robotsservice/SubmitJobState";

        private const string _acquireLicenseUrl = "api/robotsservice/AcquireLicense";
        private const string _releaseLicenseUrl = "api/robotsservice/ReleaseLicense";

        private const string _logUrl = "api/Logs";
        private const string _submitBatchLogsUrl = "api/Logs/SubmitLogs";
        private const string _licenseHeader = "X-ROBOT-LICENSE";
        private const string _authRobotHeaderName = "Authorization";
        /// <summary>
        /// Created once in the static constructor and shared by every OrchestratorClient instance,
        /// so its timeout and Accept header apply to every request made here.
        /// </summary>
        private static readonly HttpClient s_httpClient;
        protected OrchestratorSettings _settings;
        protected IOrchestratorVersion _versionManager;

        /// <summary>
        /// Starts true and is changed only by SubmitHeartbeatAsync: it becomes true once a
        /// heartbeat response passes the status check and false after any failure there.
        /// </summary>
        private bool _succeededLastConnection = true;

        /// <summary>
        /// The version manager comes from the factory's metadata probe. _settings stays null until
        /// GetSettingsAsync runs, so calls that read URLs from it must come later.
        /// </summary>
        public OrchestratorClient(IOrchestratorVersion versionManager)
        {
            _versionManager = versionManager;
        }
        static OrchestratorClient()
        {
            if (s_httpClient == null)
            {
                // The timeout is MachineConfiguration.DefaultTimeout, read as milliseconds. The
                // Accept header is set once as a client default, so BuildRequest never adds it.
                s_httpClient = new HttpClient(new HttpLoggingHandler()) { Timeout = System.TimeSpan.FromMilliseconds(MachineConfiguration.DefaultTimeout) };
                s_httpClient.DefaultRequestHeaders.Accept.Add(MediaTypeWithQualityHeaderValue.Parse(OrchestratorResourceStrings.MediaType));
            }
        }
        public IOrchestratorVersion VersionManager => _versionManager;
        public bool SucceededLastConnection => _succeededLastConnection;

        public async Task<IEnumerable<IRobotCommand>> SubmitHeartbeatAsync(IEnumerable<HeartbeatData> robotsStatus, CancellationToken ct)
        {
            var content = new StringContent(JsonParser.SerializeObject(robotsStatus), Encoding.UTF8, OrchestratorResourceStrings.MediaType);
            var uri = OrchestratorSettings.GetUri(_settings.MonitoringUrl, _submitHeartbeatUrl);
            try
            {
                using (var heartbeatReq = BuildRequest(uri, HttpMethod.Post, content))
                using (var result = await s_httpClient.SendAsync(heartbeatReq, ct))
                {
                    await result.OrchestratorEnsureStatusCode();

                    var resJson = await result.Content.ReadAsStringAsync();
                    _succeededLastConnection = true;
                    // An empty body yields null rather than an empty list; otherwise the returned
                    // commands are materialized into a list.
                    return string.IsNullOrEmpty(resJson) ? null : JsonParser.DeserializeObject<IEnumerable<RobotCommand>>(resJson).ToList();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                // Any failure, including a non-success status or a cancelled token, marks the last
                // connection as failed and is then rethrown to the caller.
                _succeededLastConnection = false;
                throw;
            }
        }

        public async Task SubmitJobStateAsync(IEnumerable<HeartbeatData> jobsStatus, CancellationToken ct)
        {
            var content = new StringContent(JsonParser.SerializeObject(jobsStatus), Encoding.UTF8, OrchestratorResourceStrings.MediaType);
            // Servers listing any API version with major 3 or higher get the dedicated
            // SubmitJobState endpoint; older ones receive job states through the heartbeat
            // endpoint. Unlike SubmitHeartbeatAsync, failures here leave SucceededLastConnection
            // unchanged.
            var uri = OrchestratorSettings.GetUri(_settings.MonitoringUrl, this.VersionManager.SubmitJobStateAvailable ? _submitJobStateUrl : _submitHeartbeatUrl);
            using (var heartbeatReq = BuildRequest(uri, HttpMethod.Post, content))
            using (var result = await s_httpClient.SendAsync(heartbeatReq, ct))
            {
                await result.OrchestratorEnsureStatusCode();
            }//we do not care about the response or any commands
        }

        /// <summary>
        /// Validates the license key and the ConfigurationUrl from the loaded settings, then
        /// returns this machine's robot mappings. A blank key, a missing ConfigurationUrl, or a
        /// null or empty mapping list each end in InvalidOperationException.
        /// </summary>
        public async Task<IEnumerable<RobotDetails>> ConnectAsync(string licenseKey, CancellationToken ct)
        {
            string configUrl = _settings.ConfigurationUrl;
            if (String.IsNullOrWhiteSpace(licenseKey) ||
                String.IsNullOrWhiteSpace(configUrl))
                throw new InvalidOperationException("Invalid connection info!");

            var mappings = await GetRobotMappingAsync(licenseKey, ct);
            if (mappings == null || mappings.Count == 0)
                throw new InvalidOperationException("No Robots defined!");

            return mappings;
        }

        public async Task DisconnectAsync(IEnumerable<HeartbeatData> robotsStatus, CancellationToken ct)
        {
            if (robotsStatus == null)
                throw new InvalidOperationException("Invalid robots status!");

            // Sends the final statuses as a heartbeat and discards any commands it returns; if the
            // heartbeat throws, the disconnect messages below are not traced.
            await SubmitHeartbeatAsync(robotsStatus, ct);

            foreach (var rs in robotsStatus)
                Trace.TraceInformation(string.Format("{0} disconnected.", rs.RobotKey));
        }

        public async Task<List<PublishedProcess>> GetAssociatedProcesses(string robotKey, CancellationToken ct)
        {
            // Starts as an empty list, so a failed request or a blank body still gives the caller
            // an empty result.
            var processes = new List<PublishedProcess>();
            try
            {
                var getProcessesUri = OrchestratorSettings.GetUri(_settings.ConfigurationUrl, string.Format(_getAssociatedProcessesUrl, robotKey));

                var headers = new Dictionary<string, string>();
                // The robot key authenticates this call through the Authorization header with the
                // UiRobot scheme, in addition to appearing in the query.
                headers.Add(_authRobotHeaderName, $"UiRobot {robotKey}");

                using (var getProcessesReq = BuildRequest(getProcessesUri, HttpMethod.Get, null, headers))
                using (var getProcessesRsp = await s_httpClient.SendAsync(getProcessesReq, ct))
                {
                    await getProcessesRsp.OrchestratorEnsureStatusCode();
                    var responseString = await getProcessesRsp.Content.ReadAsStringAsync();

                    if (!UiPath.Core.Utils.IsNullOrWhiteSpace(responseString))
                        processes = JsonParser.DeserializeObject<List<PublishedProcess>>(responseString);
                }
            }
            catch (Exception e)
            {
                // Exceptions from building, sending or parsing are traced as warnings and
                // swallowed, so callers see an empty list instead of an error.
                Trace.TraceWarning(e.ToString());
            }
            return processes;
        }

        /// <summary>
        /// Reads settings from the configurationUrl passed in rather than from _settings, because
        /// this call is what creates them; the license key travels in the X-ROBOT-LICENSE header.
        /// </summary>
        public async Task<IOrchestratorSettings> GetSettingsAsync(string configurationUrl, string licenseKey, CancellationToken ct)
        {
            var settingsUri = OrchestratorSettings.GetUri(configurationUrl, _settingsUrl);

            var headers = new Dictionary<string, string>();
            headers.Add(_licenseHeader, licenseKey);

            using (var settingsReq = BuildRequest(settingsUri, HttpMethod.Get, null, headers))
            using (var getSettingsRsp = await s_httpClient.SendAsync(settingsReq, ct))
            {
                await getSettingsRsp.OrchestratorEnsureStatusCode();
                var responseString = await getSettingsRsp.Content.ReadAsStringAsync();

                // Each call replaces _settings with a fresh map, so keys from an earlier load do
                // not survive. LicenseKey is added before the server's keys, so a server key with
                // that name overrides it.
                this._settings = new OrchestratorSettings();
                this._settings.AddSetting("LicenseKey", licenseKey);
                var settings = JsonParser.DeserializeObject<Settings>(responseString);
                // Keys and Values are parallel lists, so key i pairs with value i; Values needs at
                // least as many entries as Keys.
                for (int i = 0, n = settings.Keys.Count; i < n; i++)
                    _settings.AddSetting(settings.Keys[i], settings.Values[i]);

                return _settings;
            }
        }

        /// <summary>
        /// The message string is sent as the body unchanged, so the caller supplies the serialized
        /// event; the robot key authorizes the request through the UiRobot scheme.
        /// </summary>
        public virtual async Task SubmitLogEvents(string message, Guid robotKey, CancellationToken ct)
        {
            var logUri = OrchestratorSettings.GetUri(_settings.LoggingUrl, _logUrl);
            var content = new StringContent(message, Encoding.UTF8, OrchestratorResourceStrings.MediaType);
            var additionalHeaders = new Dictionary<string, string> { { _authRobotHeaderName, string.Format("UiRobot {0}", robotKey) } };
            using (var submitLogRequest = BuildRequest(logUri, HttpMethod.Post, content, additionalHeaders))
            using (var result = await s_httpClient.SendAsync(submitLogRequest, ct))
            {
                await result.OrchestratorEnsureStatusCode();
            }
        }

        public virtual async Task SubmitBatchLogs(IEnumerable<string> messages, Guid robotKey, CancellationToken ct)
        {
            // Unlike SubmitLogEvents, this method serializes the messages itself into one JSON
            // array of strings.
            var content = new StringContent(JsonParser.SerializeObject(messages), Encoding.UTF8, OrchestratorResourceStrings.MediaType);
            var uri = OrchestratorSettings.GetUri(_settings.LoggingUrl, _submitBatchLogsUrl);
            var additionalHeaders = new Dictionary<string, string> { { _authRobotHeaderName, string.Format("UiRobot {0}", robotKey) } };
            using (var submitLogRequest = BuildRequest(uri, HttpMethod.Post, content, additionalHeaders))
            using (var result = await s_httpClient.SendAsync(submitLogRequest, ct))
            {
                await result.OrchestratorEnsureStatusCode();
            }
        }

        public virtual async Task AcquireLicense(Guid robotKey, CancellationToken ct)
        {
            // Does nothing unless the server lists an API version with major 4 or higher; the body
            // is a JSON object with a single RobotKey field.
            if (!VersionManager.ConcurrentLicensingAvailable)
                return;

            try
            {
                var content = new StringContent(JsonParser.SerializeObject(new Dictionary<string, Guid>()
                {
                    { "RobotKey", robotKey },
                }), Encoding.UTF8, OrchestratorResourceStrings.MediaType);
                var uri = OrchestratorSettings.GetUri(_settings.MonitoringUrl, _acquireLicenseUrl);
                using (var acquireLicenseReq = BuildRequest(uri, HttpMethod.Post, content))
                using (var result = await s_httpClient.SendAsync(acquireLicenseReq, ct))
                {
                    await result.OrchestratorEnsureStatusCode();
                    await result.Content.ReadAsStringAsync(); // no data expected to be sent to the client;
                }
            }
            catch (Exception ex)
            {
                // The error is traced and rethrown, so the caller still sees the failure.
                Trace.TraceError(ex.ToString());
                throw;
            }
        }

        public virtual async Task ReleaseLicense(Guid robotKey, CancellationToken ct)
        {
            // Mirrors AcquireLicense: it is skipped on servers without concurrent licensing, sends
            // the same RobotKey body, and traces and rethrows errors.
            if (!VersionManager.ConcurrentLicensingAvailable)
                return;

            try
            {
                var content = new StringContent(JsonParser.SerializeObject(new Dictionary<string, Guid>() { { "RobotKey", robotKey } }), Encoding.UTF8, OrchestratorResourceStrings.MediaType);
                var uri = OrchestratorSettings.GetUri(_settings.MonitoringUrl, _releaseLicenseUrl);
                using (var releaseLicenseReq = BuildRequest(uri, HttpMethod.Post, content))
                using (var result = await s_httpClient.SendAsync(releaseLicenseReq, ct))
                {
                    await result.OrchestratorEnsureStatusCode();
                    //no data expected to be sent to the client;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                throw;
            }

        }


        protected async Task<List<RobotDetails>> GetRobotMappingAsync(string licenseKey, CancellationToken ct)
        {
            // The license key and Environment.MachineName are formatted into the query, so the
            // server returns the robots mapped to this machine for that license. A null
            // deserialization result is passed through, and ConnectAsync rejects it.
            var getRobotMappingsUri = OrchestratorSettings.GetUri(_settings.ConfigurationUrl, string.Format(_getRobotMappingsUrl, licenseKey, Environment.MachineName));
            using (var robotMappingsRequest = BuildRequest(getRobotMappingsUri, HttpMethod.Get))
            using (var getRobotMappingsRsp = await s_httpClient.SendAsync(robotMappingsRequest, ct))
            {
                await getRobotMappingsRsp.OrchestratorEnsureStatusCode();
                return JsonParser.DeserializeObject<List<RobotDetails>>(await getRobotMappingsRsp.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Headers are added with Headers.Add, which validates them and throws on an invalid or
        /// content-level name; content is attached only when one is given. Callers dispose the
        /// request, and disposing it also disposes its content.
        /// </summary>
        protected HttpRequestMessage BuildRequest(Uri uri, HttpMethod method,
           HttpContent content = null, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(method, uri);

            if (headers != null)
                foreach (var header in headers)
                    request.Headers.Add(header.Key, header.Value);

            if (content != null)
                request.Content = content;

            return request;
        }
    }
}
