/*
 * Covers the server's sign-in, OData entity sets, queue items, robot service endpoints and error
 * answers through the shared fixture. Most tests sign in as the default tenant's admin and give
 * names a random suffix, since every class in the collection writes to the same database. Several
 * assertions pass the body as the failure message so a wrong status shows the server's answer.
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
    public class ServerTests
    {
        private readonly ServerFixture _server;

        public ServerTests(ServerFixture server) { _server = server; }

        [Fact]
        public async Task SeededAdminsLogInAndTheTokenCarriesTheirPermissions()
        {
            // A null tenancy name signs in as the host, and the token must not be empty.
            var hostToken = await _server.LogInAsync(tenancyName: null, password: "3edcVFR$");
            Assert.False(string.IsNullOrEmpty(hostToken));

            var token = await _server.LogInAsync();
            // GetCurrentPermissions reads back the permissions behind the token, and the admin's
            // must include Robots.View.
            var (status, body) = await _server.GetAsync("odata/Users/UiPath.Server.Configuration.OData.GetCurrentPermissions()", token);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("Robots.View", body["Permissions"].Values<string>());
        }

        [Fact]
        public async Task WrongPasswordOrMissingFieldsAreRefusedWith400()
        {
            var (status, body) = await _server.PostAsync("api/Account/Authenticate", new { tenancyName = "Default", usernameOrEmailAddress = "admin", password = "wrong" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            // A wrong password gets 400 rather than 401, with the message "Login failed!".
            Assert.Equal("Login failed!", (string)body["message"]);

            (status, _) = await _server.PostAsync("api/Account/Authenticate", new { usernameOrEmailAddress = "admin" });
            // A body without tenancy name or password is refused with 400 as well.
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }

        [Fact]
        public async Task QueueDefinitionsAndAssetsAreCreatedAndListedInTheCallersUnit()
        {
            var token = await _server.LogInAsync();
            var name = "Invoices" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var (status, created) = await _server.PostAsync("odata/QueueDefinitions", new { Name = name, Description = "incoming", MaxNumberOfRetries = 1, AcceptAutomaticallyRetry = true }, token);
            Assert.Equal(HttpStatusCode.Created, status);

            var (_, list) = await _server.GetAsync($"odata/QueueDefinitions?$filter=Name eq '{name}'", token);
            // The filter must match exactly one definition, the one just created.
            Assert.Equal((long)created["Id"], (long)list["value"].Single()["Id"]);

            (status, _) = await _server.PostAsync("odata/Assets", new { Name = "Key" + name, ValueScope = "Global", ValueType = "Text", StringValue = "abc" }, token);
            Assert.Equal(HttpStatusCode.Created, status);
            var (_, assets) = await _server.GetAsync("odata/Assets", token);
            // The asset is listed with its string value.
            Assert.Contains(assets["value"], a => (string)a["Name"] == "Key" + name && (string)a["StringValue"] == "abc");
        }

        [Fact]
        public async Task AQueueItemsEventsCarryTheirTime()
        {
            var token = await _server.LogInAsync();
            var name = "Timed" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await _server.PostAsync("odata/QueueDefinitions", new { Name = name, MaxNumberOfRetries = 1, AcceptAutomaticallyRetry = true }, token);
            // AddQueueItem is an action bound to Queues, and the item names its queue definition
            // by Name.
            var (status, item) = await _server.PostAsync("odata/Queues/UiPathODataSvc.AddQueueItem", new { itemData = new { Name = name, Priority = "High" } }, token);
            Assert.True(status == HttpStatusCode.Created, item.ToString());

            var (_, events) = await _server.GetAsync($"odata/QueueItemEvents?$filter=QueueItemId eq {item["Id"]}", token);
            var created = events["value"].Single();
            // The single event's Timestamp must lie within 5 seconds of its CreationTime either
            // way; for example, 12:00:03 against 12:00:00 gives 3 seconds and passes.
            Assert.InRange((DateTime)created["Timestamp"] - (DateTime)created["CreationTime"], TimeSpan.FromSeconds(-5), TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task AQueuesReportHoldsItsItems()
        {
            var token = await _server.LogInAsync();
            var name = "Reported" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var (_, queue) = await _server.PostAsync("odata/QueueDefinitions", new { Name = name, MaxNumberOfRetries = 1 }, token);
            await _server.PostAsync("odata/Queues/UiPathODataSvc.AddQueueItem", new { itemData = new { Name = name, Priority = "High", Reference = name } }, token);

            var (_, csv) = await _server.GetAsync($"odata/QueueDefinitions({queue["Id"]})/UiPathODataSvc.Reports()", token);
            // The item's Reference is the queue name, so the CSV must hold that name as a field
            // between commas.
            Assert.Contains("," + name + ",", (string)csv);
        }

        [Fact]
        public async Task AFailedItemsRetryHasARowVersionAndItsCreatedEvent()
        {
            var token = await _server.LogInAsync();
            var name = "Retried" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await _server.PostAsync("odata/QueueDefinitions", new { Name = name, MaxNumberOfRetries = 1, AcceptAutomaticallyRetry = true }, token);
            var (_, item) = await _server.PostAsync("odata/Queues/UiPathODataSvc.AddQueueItem", new { itemData = new { Name = name, Priority = "High" } }, token);
            // A robot takes an item through SQL Server's next-item query: here the item is put in progress.
            _server.QueryData("uipath.db", "UPDATE QueueItems SET Status = 1, StartProcessing = datetime('now') WHERE Id = @p", (long)item["Id"]);
            // A failed result with one retry allowed and automatic retry on makes a new item whose
            // AncestorId is the original's Id.
            var (status, body) = await _server.PostAsync($"odata/Queues({item["Id"]})/UiPathODataSvc.SetTransactionResult",
                new { transactionResult = new { IsSuccessful = false, ProcessingException = new { Reason = "timeout", Type = "ApplicationException" } } }, token);
            Assert.True(status == HttpStatusCode.OK, body.ToString());

            var (_, retries) = await _server.GetAsync($"odata/QueueItems?$filter=AncestorId eq {item["Id"]}", token);
            var retry = retries["value"].Single();
            // The retry must carry a non-empty RowVersion.
            Assert.False(string.IsNullOrEmpty((string)retry["RowVersion"]));
            var (_, events) = await _server.GetAsync($"odata/QueueItemEvents?$filter=QueueItemId eq {retry["Id"]}", token);
            // The retry has exactly one event, and its action is Created.
            Assert.Equal("Created", (string)events["value"].Single()["Action"]);
        }

        [Theory]
        [InlineData("odata/Robots")]
        [InlineData("odata/Processes")]
        [InlineData("odata/Environments")]
        public async Task ODataSetsAnswerWithTheirCount(string url)
        {
            var (status, body) = await _server.GetAsync(url, await _server.LogInAsync());
            Assert.Equal(HttpStatusCode.OK, status);
            // Each set's answer must include an @odata.count.
            Assert.NotNull(body["@odata.count"]);
        }

        [Fact]
        public async Task NoRobotIsProvisionedWithoutALicence()
        {
            var (status, body) = await _server.PostAsync("odata/Robots",
                new { Name = "r1", MachineName = "m1", Username = "domain\\robot", Type = "Unattended", LicenseKey = Guid.NewGuid().ToString() },
                await _server.LogInAsync());
            // Creating a robot through the API is refused with 409 and this message, which is why
            // the robot tests write robots straight into the database.
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Equal("Unregistered error.", (string)body["message"]);
        }

        [Fact]
        public async Task MetadataIsServedWithoutSignIn()
        {
            // No token is sent.
            var (status, body) = await _server.GetAsync("odata/$metadata");
            Assert.Equal(HttpStatusCode.OK, status);
            // The metadata comes back as XML, which SendAsync keeps as a string.
            Assert.Contains("EntitySet Name=\"Robots\"", (string)body);
        }

        [Fact]
        public async Task RobotServiceEndpointsAnswerTheRobot()
        {
            // A heartbeat with an empty array and no token gets 200.
            var (status, _) = await _server.PostAsync("api/robotsservice/SubmitHeartbeat", new object[0]);
            Assert.Equal(HttpStatusCode.OK, status);

            var (_, mappings) = await _server.GetAsync("api/robotsservice/GetRobotMappings?licenseKey='unknown'&machineName='m1'");
            // An unknown licence key gives an empty mapping list; the parameters are quoted in the
            // URL.
            Assert.Empty(mappings);

            (status, _) = await _server.GetAsync("api/robotsservice/GetAssociatedProcesses?robotKey=");
            // An empty robot key is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, status);

            (status, _) = await _server.PostAsync("api/robotsservice/AcquireLicense", new { RobotKey = Guid.NewGuid().ToString() });
            // A random robot key gets 404.
            Assert.Equal(HttpStatusCode.NotFound, status);
        }

        [Fact]
        public async Task CallsWithoutOrWithABadTokenAreRefusedWith401()
        {
            var (status, body) = await _server.GetAsync("odata/Robots");
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            // The 401 body flags unAuthorizedRequest.
            Assert.True((bool)body["unAuthorizedRequest"]);

            (status, _) = await _server.GetAsync("odata/Robots", "not-a-token");
            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Fact]
        public async Task UnknownEntityIs404AndUnsupportedApiVersionIs400()
        {
            var token = await _server.LogInAsync();
            // An id with no robot gets 404.
            var (status, _) = await _server.GetAsync("odata/Robots(999999)", token);
            Assert.Equal(HttpStatusCode.NotFound, status);

            // The api-version header 9.0 is refused with 400 and the error code
            // UnsupportedApiVersion.
            var (versionStatus, body) = await _server.SendAsync(HttpMethod.Get, "odata/Robots", token: token, apiVersion: "9.0");
            Assert.Equal(HttpStatusCode.BadRequest, versionStatus);
            Assert.Equal("UnsupportedApiVersion", (string)body["error"]["code"]);
        }
    }
}
