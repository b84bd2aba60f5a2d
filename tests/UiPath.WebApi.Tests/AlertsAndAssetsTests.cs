/*
 * Calls the running server through ServerFixture over HTTP with a login token, checking the OData
 * alert actions and credential assets. Names built from new GUIDs keep each test's rows apart from
 * other data on the same server.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UiPath.WebApi.Tests
{
    [Collection(ServerCollection.Name)]
    public class AlertsAndAssetsTests
    {
        /// <summary>
        /// Bound OData actions and functions are addressed as the entity set plus this prefix plus
        /// the operation name.
        /// </summary>
        private const string Namespace = "UiPath.Server.Configuration.OData.";
        private readonly ServerFixture _server;

        public AlertsAndAssetsTests(ServerFixture server) { _server = server; }

        [Fact]
        public async Task ProcessAlertsKeepTheirSeverityAndAreUnreadUntilMarkedRead()
        {
            var token = await _server.LogInAsync();
            var message = "Disk full " + Guid.NewGuid();
            var (status, _) = await _server.PostAsync("odata/Alerts/" + Namespace + "RaiseProcessAlert",
                new { processAlert = new { Message = message, Severity = "Error", RobotName = "r1", ProcessName = "p1" } }, token);
            Assert.Equal(HttpStatusCode.OK, status);

            var (_, alerts) = await _server.GetAsync("odata/Alerts", token);
            // The alert is found by its GUID-tagged message inside Data, because other alerts may
            // be present.
            var alert = alerts["value"].Single(a => ((string)a["Data"]).Contains(message));
            Assert.Equal("Error", (string)alert["Severity"]);
            Assert.Equal("Unread", (string)alert["State"]);

            var (_, unread) = await _server.GetAsync("odata/Alerts/" + Namespace + "GetUnreadCount()", token);
            var (_, metadata) = await _server.GetAsync("odata/$metadata", token);
            // The metadata must declare GetUnreadCount as bound to the alert collection and
            // returning a 64-bit integer.
            Assert.Contains("<Function Name=\"GetUnreadCount\" IsBound=\"true\"><Parameter Name=\"bindingParameter\" Type=\"Collection(UiPath.Application.Dto.Alerts.AlertDto)\" /><ReturnType Type=\"Edm.Int64\"", (string)metadata);
            var (readStatus, afterRead) = await _server.PostAsync("odata/Alerts/" + Namespace + "MarkAsRead", new { ids = new[] { (string)alert["Id"] } }, token);
            // The response body is the failure message, so a rejected request shows the server's
            // error.
            Assert.True(readStatus == HttpStatusCode.OK, afterRead.ToString());
            // Marking one alert read must lower the unread count by exactly one.
            Assert.Equal((long)unread["value"] - 1, (long)afterRead["value"]);
        }

        [Fact]
        public async Task CredentialAssetsShowTheirUserAndKeepThePasswordWhenEditedWithoutOne()
        {
            var token = await _server.LogInAsync();
            var name = "Login" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var (status, created) = await _server.PostAsync("odata/Assets", new { Name = name, ValueScope = "Global", ValueType = "Credential", CredentialUsername = "bot", CredentialPassword = "s3cret" }, token);
            Assert.Equal(HttpStatusCode.Created, status);
            var id = (long)created["Id"];
            // Reads the asset's JSON value straight from the database and returns its Password
            // field, bypassing the API.
            string StoredPassword() => (string)JObject.Parse((string)_server.QueryData("uipath.db", "SELECT Value FROM AssetValues WHERE AssetId = @p", id))["Password"];
            var password = StoredPassword();
            Assert.False(string.IsNullOrEmpty(password));

            (status, _) = await _server.SendAsync(HttpMethod.Put, $"odata/Assets({id})", new { Id = id, Name = name, ValueScope = "Global", ValueType = "Credential", CredentialUsername = "bot2", CredentialPassword = "" }, token);
            Assert.Equal(HttpStatusCode.OK, status);
            var (_, assets) = await _server.GetAsync("odata/Assets", token);
            Assert.Equal("bot2", (string)assets["value"].Single(a => (string)a["Name"] == name)["CredentialUsername"]);
            // Saving with an empty password changes the username but keeps the stored password as
            // it was.
            Assert.Equal(password, StoredPassword());
        }
    }
}
