/*
 * Fetches enrollment data by sending a GET to the connection string, used as an absolute URL, and
 * deserializing the JSON body into EnrollmentData.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Configuration;
using UiPath.Service.Orchestrator.Models;
using UiPath.Service.Utils;
using UiPath.Shared;

namespace UiPath.Service.Orchestrator.Clients
{
    internal class OrchestratorEnrollment
    {
        /// <summary>
        /// Shared by all calls; it uses the short timeout and the same Accept media type as
        /// OrchestratorClient.
        /// </summary>
        protected static HttpClient s_httpClient;


        static OrchestratorEnrollment()
        {
            s_httpClient = new HttpClient(new HttpLoggingHandler(true))
            {
                Timeout = System.TimeSpan.FromMilliseconds(MachineConfiguration.ShortDefaultTimeout)
            };
            s_httpClient.DefaultRequestHeaders.Accept.Add(MediaTypeWithQualityHeaderValue.Parse(OrchestratorResourceStrings.MediaType));
        }

        public static async Task<EnrollmentData> GetEnrollmentDataAsync(string connectionString, CancellationToken ct)
        {
            // new Uri throws UriFormatException for a relative or malformed string; a non-success
            // status throws OrchestratorHttpException before the body is read.
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, new System.Uri(connectionString)))
            using (var responseMessage = await s_httpClient.SendAsync(requestMessage, ct))
            {

                await responseMessage.OrchestratorEnsureStatusCode();

                var resultJson = await responseMessage.Content.ReadAsStringAsync();

                return JsonParser.DeserializeObject<EnrollmentData>(resultJson);

            }
        }

    }
}
