/*
 * Tests the process, schedule and job endpoints end to end. UploadPackageAsync first uploads a
 * package built in memory. An environment, a release and a schedule are then created in that
 * order, since each request needs the Id returned by the one before. Results are checked through
 * the API, and also in the package folder under the server's Data directory and in the scheduler's
 * quartz.db. Where no endpoint can make a row, the test writes directly to uipath.db with SQLite.
 * Each test builds a short random id, so its packages, environments and releases do not clash with
 * those of other tests on the shared server.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace UiPath.WebApi.Tests
{
    [Collection(ServerCollection.Name)]
    public class ProcessesSchedulesAndJobsTests
    {
        private readonly ServerFixture _server;

        public ProcessesSchedulesAndJobsTests(ServerFixture server) { _server = server; }

        [Fact]
        public async Task JobsAndSessionsAreListedWithTheirReleaseAndRobot()
        {
            var token = await _server.LogInAsync();
            // The body is put into the failure message, so a server error shows what went wrong
            // for that url.
            foreach (var url in new[] { "odata/Jobs?$expand=Robot,Release", "odata/Sessions?$expand=Robot" })
            {
                var (status, body) = await _server.GetAsync(url, token);
                Assert.True(status == HttpStatusCode.OK, url + ": " + body);
            }
        }

        [Fact]
        public async Task AnUploadedPackagesScheduleIsSavedInQuartzsFileAndListed()
        {
            var token = await _server.LogInAsync();
            // Six hex characters of a new GUID give a name like NightlyA1B2C3 that is unique
            // across runs on the shared server.
            var id = "Nightly" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await UploadPackageAsync(id, token);
            // The upload is stored as <id>.1.0.0.nupkg in the NuGetPackages folder under Data.
            Assert.True(File.Exists(Path.Combine(_server.Data, "NuGetPackages", id + ".1.0.0.nupkg")));

            var (_, environment) = await _server.PostAsync("odata/Environments", new { Name = id, Type = "Prod" }, token);
            // The release points at the uploaded package, with its id as ProcessKey and version
            // 1.0.0, and at the environment just created.
            var (_, release) = await _server.PostAsync("odata/Releases", new { Name = id, ProcessKey = id, ProcessVersion = "1.0.0", EnvironmentId = (long)environment["Id"] }, token);
            // In this cron the seconds field comes first, so 0 0/1 * * * ? fires at second 0 of
            // every minute.
            var (status, schedule) = await _server.PostAsync("odata/ProcessSchedules",
                new { Name = id, ReleaseId = (long)release["Id"], StartProcessCron = "0 0/1 * * * ?", StartProcessCronDetails = "{}", StartStrategy = 0, TimeZoneId = "UTC" }, token);
            Assert.True(status == HttpStatusCode.Created, schedule.ToString());
            // The schedule's ExternalJobKey is used as the job name. Joining the triggers table to
            // the cron triggers on name and group finds the stored cron, which must equal the one
            // sent.
            Assert.Equal("0 0/1 * * * ?", _server.QueryData("quartz.db",
                "SELECT c.CRON_EXPRESSION FROM QRTZ_TRIGGERS t JOIN QRTZ_CRON_TRIGGERS c ON c.TRIGGER_NAME = t.TRIGGER_NAME AND c.TRIGGER_GROUP = t.TRIGGER_GROUP WHERE t.JOB_NAME = @p",
                (string)schedule["ExternalJobKey"]));

            var (listStatus, list) = await _server.GetAsync("odata/ProcessSchedules", token);
            Assert.True(listStatus == HttpStatusCode.OK, list.ToString());
            // Single fails if the schedule is missing or listed twice. The listed row must carry
            // the environment's Id and name, both derived from the release.
            var listed = list["value"].Single(s => (string)s["Name"] == id);
            Assert.Equal(environment["Id"].ToString(), (string)listed["EnvironmentId"]);
            Assert.Equal(id, (string)listed["EnvironmentName"]);
        }

        [Fact]
        public async Task ASchedulesStopTimeNeedsAStopActionAndEnablingSkipsOneWhosePackageIsGone()
        {
            var token = await _server.LogInAsync();
            var id = "Gone" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await UploadPackageAsync(id, token);
            var (_, environment) = await _server.PostAsync("odata/Environments", new { Name = id, Type = "Prod" }, token);
            var (_, release) = await _server.PostAsync("odata/Releases", new { Name = id, ProcessKey = id, ProcessVersion = "1.0.0", EnvironmentId = (long)environment["Id"] }, token);
            // A stop expression with no stop action must be refused with 400 and this exact
            // message, before any schedule is saved.
            var (status, body) = await _server.PostAsync("odata/ProcessSchedules", new { Name = id, ReleaseId = (long)release["Id"], StartProcessCron = "0 0/1 * * * ?",
                StartProcessCronDetails = "{}", StartStrategy = 0, TimeZoneId = "UTC", StopProcessExpression = "3600" }, token);
            Assert.True(status == HttpStatusCode.BadRequest, body.ToString());
            Assert.Equal("The stop action cannot be empty.", (string)body["message"]);

            // A valid schedule is saved first and its package file deleted afterwards, so enabling
            // meets a schedule whose package is gone.
            var (_, schedule) = await _server.PostAsync("odata/ProcessSchedules",
                new { Name = id, ReleaseId = (long)release["Id"], StartProcessCron = "0 0/1 * * * ?", StartProcessCronDetails = "{}", StartStrategy = 0, TimeZoneId = "UTC" }, token);
            File.Delete(Path.Combine(_server.Data, "NuGetPackages", id + ".1.0.0.nupkg"));

            // SetEnabled still answers 200, but returns false for this batch.
            var (enableStatus, result) = await _server.PostAsync("odata/ProcessSchedules/UiPath.Server.Configuration.OData.SetEnabled",
                new { scheduleIds = new[] { (long)schedule["Id"] }, enabled = true }, token);
            Assert.True(enableStatus == HttpStatusCode.OK, result.ToString());
            Assert.False((bool)result["value"]);
        }

        [Fact]
        public async Task AJobListedWithItsReleaseShowsTheReleasesVersion()
        {
            var token = await _server.LogInAsync();
            var id = "Versioned" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await UploadPackageAsync(id, token);
            var (_, environment) = await _server.PostAsync("odata/Environments", new { Name = id, Type = "Prod" }, token);
            var (_, release) = await _server.PostAsync("odata/Releases", new { Name = id, ProcessKey = id, ProcessVersion = "1.0.0", EnvironmentId = (long)environment["Id"] }, token);
            // Jobs start only on a licensed robot, which this build has none of: the robot's row and its job's are written.
            using (var connection = new SQLiteConnection($"Enlist=False;Data Source={Path.Combine(_server.Data, "uipath.db")}"))
            {
                // Enlist=False keeps the connection out of any ambient transaction. The file is
                // the server's own database, so the rows are visible to the next API call.
                connection.Open();
                // Both inserts run in one command. last_insert_rowid() in the second statement
                // gives the id of the robot just inserted, so the job belongs to that robot. One
                // GUID fills the robot's Key and LicenseKey and the job's Key.
                var command = new SQLiteCommand("INSERT INTO Robots ([Key], LicenseKey, Name, MachineName, UserName, Type, TenantId, OrganizationUnitId, IsDeleted, CreationTime) VALUES (@key, @key, @name, 'm1', 'robot', 2, 1, 1, 0, @now);" +
                    "INSERT INTO Jobs ([Key], State, RobotId, ReleaseId, TenantId, OrganizationUnitId, IsDeleted, CreationTime) VALUES (@key, 0, last_insert_rowid(), @release, 1, 1, 0, @now)", connection);
                command.Parameters.AddWithValue("@key", Guid.NewGuid().ToString());
                command.Parameters.AddWithValue("@name", id);
                command.Parameters.AddWithValue("@release", (long)release["Id"]);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow);
                command.ExecuteNonQuery();
            }

            var (status, jobs) = await _server.GetAsync("odata/Jobs?$expand=Release", token);
            Assert.True(status == HttpStatusCode.OK, jobs.ToString());
            // The job is found by the name of its expanded release, and the version must come
            // through the expand.
            Assert.Equal("1.0.0", (string)jobs["value"].Single(j => (string)j["Release"]["Name"] == id)["Release"]["ProcessVersion"]);
        }

        /// <summary>Uploads the package of the id, version 1.0.0, as the studio publishes one.</summary>
        private async Task UploadPackageAsync(string id, string token)
        {
            // The zip is built in memory. leaveOpen true keeps the stream usable after the archive
            // is disposed, and that disposal writes the zip's central directory, so ToArray sees a
            // complete archive.
            var package = new MemoryStream();
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open(), Encoding.UTF8))
                writer.Write($"<?xml version=\"1.0\"?><package><metadata><id>{id}</id><version>1.0.0</version><description>d</description></metadata></package>");
            using (var request = new HttpRequestMessage(HttpMethod.Post, "odata/Processes/UiPath.Server.Configuration.OData.UploadPackage"))
            {
                // The package holds only a .nuspec with id, version 1.0.0 and description. It is
                // posted as the multipart field file under its nupkg name.
                request.Content = new MultipartFormDataContent { { new ByteArrayContent(package.ToArray()), "file", id + ".1.0.0.nupkg" } };
                // The raw HttpClient is used here, so the bearer token is added by hand.
                request.Headers.Add("Authorization", "Bearer " + token);
                // Any status but 200 fails the calling test here, before it creates anything on
                // top of the package.
                Assert.Equal(HttpStatusCode.OK, (await _server.Client.SendAsync(request)).StatusCode);
            }
        }
    }
}
