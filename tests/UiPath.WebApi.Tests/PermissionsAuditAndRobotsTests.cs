/*
 * Checks permission refusals, audit logging and robot log intake against the shared server. Users
 * are created through the OData API by the default tenant's admin. Robot rows and their login
 * links are written straight into the server's SQLite database. Robot log posts authenticate with
 * a UiRobot header that carries the robot key instead of a bearer token. Audit checks look for a
 * random name placed in the request, so entries from other tests are ignored.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UiPath.WebApi.Tests
{
    [Collection(ServerCollection.Name)]
    public class PermissionsAuditAndRobotsTests
    {
        private readonly ServerFixture _server;

        public PermissionsAuditAndRobotsTests(ServerFixture server) { _server = server; }

        /// <summary>A user of the default unit with the given roles, made by the tenant's admin; its id and name.</summary>
        private async Task<(long Id, string Name)> CreateUserAsync(params string[] roles)
        {
            // An 8-character random suffix keeps the user name, and the e-mail built from it,
            // distinct across tests.
            var name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var (status, user) = await _server.PostAsync("odata/Users", new
            {
                Name = name, Surname = "s", UserName = name, EmailAddress = name + "@example.com", Password = "Passw0rd1",
                IsActive = true, RolesList = roles, OrganizationUnits = new[] { new { Id = 1, DisplayName = "Default" } }
            }, await _server.LogInAsync());
            Assert.Equal(HttpStatusCode.Created, status);
            // The Id comes back as a JSON integer and is cast to long for the caller.
            return ((long)user["Id"], name);
        }

        [Fact]
        public async Task WhatTheCallersRolesDoNotGrantIsRefusedWith403()
        {
            var (_, name) = await CreateUserAsync();
            // The roleless user signs in fine, but the same URL gives 403 to it and 200 to the
            // admin, so the refusal comes from permissions rather than authentication.
            var (status, _) = await _server.GetAsync("odata/Users", await _server.LogInAsync(user: name, password: "Passw0rd1"));
            Assert.Equal(HttpStatusCode.Forbidden, status);

            (status, _) = await _server.GetAsync("odata/Users", await _server.LogInAsync());
            Assert.Equal(HttpStatusCode.OK, status);
        }

        [Fact]
        public async Task AnAuditedActionIsListedInTheAuditLogsAndTheirExport()
        {
            var token = await _server.LogInAsync();
            var name = "Audited" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var (status, _) = await _server.PostAsync("odata/Assets", new { Name = name, ValueScope = "Global", ValueType = "Text", StringValue = "abc" }, token);
            Assert.Equal(HttpStatusCode.Created, status);

            var (_, logs) = await _server.GetAsync("odata/AuditLogs", token);
            // Single fails if no entry or more than one entry mentions the name, so the creation
            // must be logged exactly once.
            var log = logs["value"].Single(l => ((string)l["Parameters"]).Contains(name));
            Assert.Equal("Assets", (string)log["Component"]);
            Assert.Contains(log["Entities"], e => (string)e["EntityName"] == "UiAsset");

            var (_, csv) = await _server.GetAsync("odata/AuditLogs/UiPath.Server.Configuration.OData.Reports()", token);
            Assert.Contains(name, (string)csv);
            // The CSV must hold the values themselves; a type name such as System.Collections
            // would mean a collection was written by its type name instead of its contents.
            Assert.DoesNotContain("System.Collections", (string)csv);
        }

        [Fact]
        public async Task AnAssetsCreationIsWordedWithItsNameAndId()
        {
            var token = await _server.LogInAsync();
            var name = "Worded" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var (_, asset) = await _server.PostAsync("odata/Assets", new { Name = name, ValueScope = "Global", ValueType = "Text", StringValue = "abc" }, token);

            var (_, logs) = await _server.GetAsync("odata/AuditLogs", token);
            var log = logs["value"].Single(l => ((string)l["Parameters"]).Contains(name));
            // The text joins the acting user, the verb, the entity kind and the asset's name.
            Assert.Equal("admin created asset " + name, (string)log["OperationText"]);
            Assert.Equal((long)asset["Id"], (long)log["EntityId"]);
        }

        [Fact]
        public async Task ARefusedCreateLeavesNoRowInTheTrail()
        {
            var token = await _server.LogInAsync();
            var name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The body differs from CreateUserAsync only by lacking OrganizationUnits, and the
            // server answers it with 400.
            var (status, _) = await _server.PostAsync("odata/Users", new
            {
                Name = name, Surname = "s", UserName = name, EmailAddress = name + "@example.com", Password = "Passw0rd1", IsActive = true, RolesList = new string[0]
            }, token);
            Assert.Equal(HttpStatusCode.BadRequest, status);

            var (_, logs) = await _server.GetAsync("odata/AuditLogs", token);
            // No audit entry may mention the refused user's name.
            Assert.DoesNotContain(logs["value"], l => ((string)l["Parameters"]).Contains(name));
        }

        [Fact]
        public async Task ARobotsLogSentWithItsKeyIsStoredAndAnUnknownKeyIs401()
        {
            var (userId, name) = await CreateUserAsync("Robot");
            var key = Guid.NewGuid().ToString();
            // The robot as the robots service makes it: its row, and its user's external login by its key.
            using (var connection = new SQLiteConnection($"Enlist=False;Data Source={Path.Combine(_server.Data, "uipath.db")}"))
            {
                // Enlist=False keeps the connection out of any ambient transaction, as in
                // QueryData.
                connection.Open();
                // Both inserts run in one command: the robot in tenant 1 and unit 1, not deleted,
                // and a login with provider Robot whose ProviderKey is the robot key.
                var command = new SQLiteCommand("INSERT INTO Robots ([Key], Name, MachineName, Type, TenantId, OrganizationUnitId, IsDeleted, CreationTime) VALUES (@key, @name, 'm1', 0, 1, 1, 0, @now);" +
                    "INSERT INTO UserLogins (TenantId, UserId, LoginProvider, ProviderKey) VALUES (1, @user, 'Robot', @key)", connection);
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@user", userId);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow);
                command.ExecuteNonQuery();
            }

            var message = "Robot log " + key;
            // The log is accepted with 200 and then must appear among the robot logs the admin
            // reads.
            Assert.Equal(HttpStatusCode.OK, await PostLogAsync(key, message));
            var (_, logs) = await _server.GetAsync("odata/RobotLogs", await _server.LogInAsync());
            Assert.Contains(logs["value"], l => (string)l["Message"] == message);

            // A key with no matching robot login gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, await PostLogAsync(Guid.NewGuid().ToString(), message));
        }

        private async Task<HttpStatusCode> PostLogAsync(string robotKey, string message)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, "api/Logs"))
            {
                // The robot key goes under the UiRobot scheme rather than Bearer, and the header
                // is added without validation.
                request.Headers.TryAddWithoutValidation("Authorization", "UiRobot " + robotKey);
                request.Content = new StringContent(new JObject { ["message"] = message, ["level"] = "Info" }.ToString(), Encoding.UTF8, "application/json");
                // Only the status is kept; the response is disposed on return.
                using (var response = await _server.Client.SendAsync(request))
                    return response.StatusCode;
            }
        }

        [Fact]
        public async Task StatusAnswers()
        {
            // No token is sent.
            var (status, _) = await _server.GetAsync("api/Status/Get");
            Assert.Equal(HttpStatusCode.OK, status);
        }
    }
}
