/*
 * Exercises the rules and error answers of the server's OData and API endpoints through
 * ServerFixture. The xUnit collection gives every class in it the same running server and
 * database. Each test logs in for a bearer token, sends requests, and checks the status code or
 * fields of the JSON body. Data stays between tests, so each test creates what it reads and reads
 * back only rows it can pick out by name.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UiPath.WebApi.Tests
{
    /// <summary>
    /// Rules and error paths of the OData and API controllers, one case per controller.
    /// </summary>
    [Collection(ServerCollection.Name)]
    public class ControllerRulesTests
    {
        /// <summary>
        /// Namespace prefix for calls to bound OData actions and functions, as in
        /// odata/Tenants/{Ns}SetActive or odata/Roles/{Ns}GetUsersForRole(key=…).
        /// </summary>
        private const string Ns = "UiPath.Server.Configuration.OData.";
        private readonly ServerFixture _server;

        public ControllerRulesTests(ServerFixture server) { _server = server; }

        [Fact]
        public async Task EnvironmentNamesAreUniqueAmongThoseNotDeleted()
        {
            var token = await _server.LogInAsync();
            // The first create must answer 201 and return the entity. Its Id is used below to
            // delete it.
            var (status, env) = await _server.PostAsync("odata/Environments", new { Name = "Twice" }, token);
            Assert.Equal(HttpStatusCode.Created, status);
            (status, _) = await _server.PostAsync("odata/Environments", new { Name = "Twice" }, token);
            // A second live environment with the same name is refused, and the server answers 500
            // rather than a 400 validation error.
            Assert.Equal(HttpStatusCode.InternalServerError, status);

            // The delete is not checked here. The third create succeeding shows that the
            // uniqueness check skips deleted rows.
            await _server.SendAsync(HttpMethod.Delete, $"odata/Environments({env["Id"]})", token: token);
            (status, _) = await _server.PostAsync("odata/Environments", new { Name = "Twice" }, token);
            Assert.Equal(HttpStatusCode.Created, status);
        }

        [Fact]
        public async Task RobotLogLevelsAreStoredByTheirMeaning()
        {
            var token = await _server.LogInAsync();
            // The robot reports its level as Warning, and the row read back through OData holds
            // Warn.
            await _server.PostAsync("api/logs", new { message = "disk low", level = "Warning", robotName = "LogBot" }, token);
            var (_, logs) = await _server.GetAsync("odata/RobotLogs?$filter=Message eq 'disk low'", token);
            Assert.Equal("Warn", (string)logs["value"].Single()["Level"]);

            // The message text keeps its &. In the filter URL the ampersand is sent as %26 so that
            // it is not read as a query separator. Exactly one row must then match.
            await _server.PostAsync("api/logs", new { message = "R&D disk low", level = "Warning", robotName = "LogBot" }, token);
            (_, logs) = await _server.GetAsync("odata/RobotLogs?$filter=Message eq 'R%26D disk low'", token);
            Assert.Single(logs["value"]);
        }

        [Fact]
        public async Task UsersListedByTheServicesFunctionsAreExpanded()
        {
            var token = await _server.LogInAsync();
            // Expanding OrganizationUnits on the user lists that GetReviewers and GetUsersForRole
            // return must answer 200 for both.
            var (status, _) = await _server.GetAsync($"odata/QueueItems/{Ns}GetReviewers()?$expand=OrganizationUnits", token);
            Assert.Equal(HttpStatusCode.OK, status);
            var (_, roles) = await _server.GetAsync("odata/Roles?$filter=Name eq 'Administrator'", token);
            (status, _) = await _server.GetAsync($"odata/Roles/{Ns}GetUsersForRole(key={roles["value"].Single()["Id"]})?$expand=OrganizationUnits", token);
            Assert.Equal(HttpStatusCode.OK, status);
        }

        [Fact]
        public async Task RobotServiceMessagesNameTheArgument()
        {
            // No token is sent. An empty quoted licenseKey must give 400 with a message that names
            // the argument.
            var (status, body) = await _server.GetAsync("api/robotsservice/GetRobotMappings?licenseKey=''&machineName='m1'");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("Invalid argument: licenseKey", (string)body["message"]);
        }

        [Fact]
        public async Task TheAdminUserIsNotDeletedAndRoleMembersAreSelected()
        {
            var token = await _server.LogInAsync();
            var (_, users) = await _server.GetAsync("odata/Users?$filter=UserName eq 'admin'", token);
            // The status of the refused delete is not checked. The test checks only the message,
            // which names the user, and that the admin still exists afterwards.
            var (status, body) = await _server.SendAsync(HttpMethod.Delete, $"odata/Users({users["value"].Single()["Id"]})", token: token);
            Assert.Equal("Can not delete admin user: admin", (string)body["message"]);
            Assert.Single((await _server.GetAsync("odata/Users?$filter=UserName eq 'admin'", token)).Body["value"]);

            var (_, roles) = await _server.GetAsync("odata/Roles?$filter=Name eq 'Administrator'", token);
            (status, body) = await _server.GetAsync($"odata/Roles/{Ns}GetUsersForRole(key={roles["value"].Single()["Id"]})?$select=UserName", token);
            Assert.Equal(HttpStatusCode.OK, status);
            // With $select=UserName, the first user object must hold that one property and nothing
            // else, compared as serialized JSON text.
            Assert.Equal(new JProperty("UserName", "admin").ToString(), ((JObject)body["value"].First).Properties().Single().ToString());
        }

        [Fact]
        public async Task SettingAnUnknownTenantActiveIs404()
        {
            // With no tenancy name the login is not tied to a tenant, and the Tenants actions
            // below are called with this token.
            var host = await _server.LogInAsync(tenancyName: null, password: "3edcVFR$");
            // 99999 is an id that no tenant is expected to have. SetActive must answer 404 instead
            // of silently skipping it.
            var (status, _) = await _server.PostAsync($"odata/Tenants/{Ns}SetActive", new { tenantIds = new[] { 99999 }, active = true }, host);
            Assert.Equal(HttpStatusCode.NotFound, status);
        }

        [Fact]
        public async Task SwaggerListsTheODataSets()
        {
            // The swagger document is read without a token, and its paths must list the Robots
            // entity set.
            var (_, doc) = await _server.GetAsync("swagger/docs/V2");
            Assert.NotNull(doc["paths"]["/odata/Robots"]);
        }
    }
}
