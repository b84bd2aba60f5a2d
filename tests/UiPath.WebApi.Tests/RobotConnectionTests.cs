/*
 * Runs the robot's own service against the test server and checks that both sides read each
 * other's data. Answers is a dispatcher handler that queues the commands passed on after each
 * heartbeat, so the test can wait for them. The end-to-end test writes a robot into the database
 * and starts a RobotService on a free net.tcp port with settings in a temporary folder. It then
 * connects the service by licence key and checks the connection state, the robot mapping, a
 * heartbeat answer and a submitted log. The second test serializes the server's command and state
 * types as its web API does and reads them with the robot's classes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UiPath.Core.Model.Commands;
using UiPath.Models;
using UiPath.Models.Service.Impl;
using UiPath.Models.Service.Models;
using UiPath.Service;
using UiPath.Service.Core;
using UiPath.Service.Orchestrator;
using UiPath.Service.Orchestrator.Clients;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Service.Orchestrator.Models;
using UiPath.Service.Settings;
using UiPath.Shared;
using Xunit;
using static UiPath.Service.Messages.Remote;
using static UiPath.Service.Messages.Robot;
using ServerJobState = UiPath.Core.Enums.JobState;
using ServerRobotState = UiPath.Core.Enums.RobotState;
using ServerRobotCommand = UiPath.Core.Model.Commands.RobotCommand;
using RobotCommand = UiPath.Service.Orchestrator.Impl.RobotCommand;

namespace UiPath.WebApi.Tests
{
    /// <summary>
    /// The heartbeat's answers the robot service reads, kept for the test.
    /// </summary>
    internal class Answers : BaseHandlerImpl
    {
        /// <summary>
        /// A thread-safe queue filled on the dispatcher's side and drained, with a timeout, by the
        /// test thread.
        /// </summary>
        public readonly BlockingCollection<IRobotCommand> Commands = new BlockingCollection<IRobotCommand>();

        /// <summary>
        /// Only ProcessCommandsMsg is routed here; each command in its Value is queued, and a
        /// completed task is returned because nothing is awaited.
        /// </summary>
        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
            => routingTable.Add(typeof(NotificationProcessor.ProcessCommandsMsg), (m, ct) =>
            {
                foreach (var command in ((NotificationProcessor.ProcessCommandsMsg)m).Value) Commands.Add(command);
                return Task.FromResult(0);
            });
    }

    [Collection(ServerCollection.Name)]
    public class RobotConnectionTests
    {
        private readonly ServerFixture _server;

        public RobotConnectionTests(ServerFixture server) { _server = server; }

        /// <summary>
        /// A robot as the robots service makes it (no licence lets the server create one): its row
        /// for this machine in the default unit, and its user (role Robot) whose external login is
        /// the robot's key.
        /// </summary>
        private async Task WriteRobotAsync(string robotKey, string licenseKey)
        {
            // The name is "r" plus the key's first 8 characters, so a key starting 3f2a9c01 gives
            // r3f2a9c01.
            var name = "r" + robotKey.Substring(0, 8);
            var (status, user) = await _server.PostAsync("odata/Users", new
            {
                Name = name, Surname = "robot", UserName = name, EmailAddress = name + "@example.com", Password = "Passw0rd1",
                IsActive = true, RolesList = new[] { "Robot" }, OrganizationUnits = new[] { new { Id = 1, DisplayName = "Default" } }
            }, await _server.LogInAsync());
            Assert.Equal(HttpStatusCode.Created, status);
            // Default Timeout=30 gives each command up to 30 seconds before it gives up.
            using (var connection = new SQLiteConnection($"Data Source={Path.Combine(_server.Data, "uipath.db")};Default Timeout=30"))
            using (var command = new SQLiteCommand("INSERT INTO Robots ([Key], LicenseKey, Name, MachineName, UserName, Type, TenantId, OrganizationUnitId, IsDeleted, CreationTime) VALUES (@key, @licenseKey, @name, @machine, @name, 2, 1, 1, 0, @now);" +
                "INSERT INTO UserLogins (TenantId, UserId, LoginProvider, ProviderKey) VALUES (1, @user, 'Robot', @key)", connection))
            {
                connection.Open();
                // The row stores the licence key and this machine's name, so a service connecting
                // from here with that licence key can find the robot; UserName is the user created
                // above.
                foreach (var (parameter, value) in new (string, object)[] { ("@key", robotKey), ("@licenseKey", licenseKey), ("@name", name), ("@machine", Environment.MachineName), ("@user", (long)user["Id"]), ("@now", DateTime.UtcNow) })
                    command.Parameters.AddWithValue(parameter, value);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Port 0 makes the system pick a free loopback port, which is read back and released for
        /// the caller to bind.
        /// </summary>
        private static int FreePorts()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task The_robot_service_connects_with_the_robots_key_is_mapped_heartbeats_and_its_logs_are_listed()
        {
            string robotKey = Guid.NewGuid().ToString(), licenseKey = Guid.NewGuid().ToString();
            await WriteRobotAsync(robotKey, licenseKey);

            var folder = Path.Combine(Path.GetTempPath(), "robot-e2e-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The service's net.tcp address is set in the environment before the RobotService is
            // built, on a port chosen just now.
            Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, $"net.tcp://127.0.0.1:{FreePorts()}/");
            // The settings file lives in the temporary folder, which finally deletes.
            var service = new RobotService(new RobotSettings(Path.Combine(folder, "UiPath.settings")), null, null);
            service.Start();
            try
            {
                var answers = new Answers();
                // The handler is registered before connecting, so heartbeat answers that arrive
                // early are still queued.
                service.Dispatcher.RegisterHandler(answers);
                var proxy = ServiceFactory.Instance.GetDuplexProxy();
                // The licence key and the server's base URL go to the service as one JSON string.
                proxy.ConnectToServer(JsonParser.SerializeObject(new ConnectionInfoLicenceKey(licenseKey, _server.Client.BaseAddress.ToString())));

                Assert.Equal(ConnectionState.Connected, JsonParser.DeserializeObject<ServiceState>(proxy.GetServiceState()).ConnectionState);
                var robots = new RobotsStatusMsg();
                // Dispatching fills Response with the robots the service mapped; there must be
                // exactly one, keyed by the robot written above.
                await service.Dispatcher.DispatchMessage(robots);
                Assert.Equal(Guid.Parse(robotKey), robots.Response.Single().RobotKey);

                // Blocks up to 30 seconds for the first heartbeat answer.
                Assert.True(answers.Commands.TryTake(out var answer, TimeSpan.FromSeconds(30)), "no heartbeat answer");
                // The answer must name this robot and report HasLicense false.
                Assert.Equal((Guid.Parse(robotKey), false), (answer.RobotKey, ((RobotCommand)answer).HasLicense));
                // A heartbeat answer with nothing to do maps to no message.
                Assert.Null(answer.ToIMessage());

                // a log line sent by the robot's client, as the service's log queue sends them (Authorization: UiRobot {key})
                var url = _server.Client.BaseAddress.ToString();
                // The client fetches settings with the licence key before sending the log batch.
                var client = await OrchestratorClientFactory.GetClientAsync(url, CancellationToken.None);
                await client.GetSettingsAsync(url, licenseKey, CancellationToken.None);
                var message = "Robot log " + robotKey;
                // Each log entry is a JSON string, and the robot key names the sender.
                await client.SubmitBatchLogs(new[] { JsonConvert.SerializeObject(new { message, level = "Info" }) }, Guid.Parse(robotKey), CancellationToken.None);
                var (_, logs) = await _server.GetAsync("odata/RobotLogs", await _server.LogInAsync());
                Assert.Contains(logs["value"], l => (string)l["Message"] == message);
            }
            finally
            {
                // Stop runs even when an assertion fails, and the temporary folder is removed with
                // its contents.
                service.Stop();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The server's commands and states as its web API writes them (camel case, enums as
        /// numbers) read by the robot's classes.
        /// </summary>
        [Fact]
        public void The_servers_commands_and_states_read_as_the_robot_means_them()
        {
            // Camel-case names with enums left as numbers, as the server's web API writes them.
            var server = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
            Guid job = Guid.NewGuid(), process = Guid.NewGuid();
            // Each CommandData is wrapped in a server RobotCommand with a random key, and the
            // whole list is read back as the robot's RobotCommand type.
            var commands = JsonParser.DeserializeObject<List<RobotCommand>>(JsonConvert.SerializeObject(new CommandData[]
            {
                new StartProcessCommand { PackageId = "Invoices", PackageVersion = "1.0.2", JobKey = job, ProcessKey = process },
                new StopProcessCommand { JobKey = job, StopStrategy = Core.Enums.StopStrategy.Kill },
                new NoneCommand()
            }.Select(data => new ServerRobotCommand { RobotKey = Guid.NewGuid().ToString(), Data = data }), server));

            // A start command becomes a StartJobMsg inside a MessageWrapperMsg, carrying the job
            // key as Id along with the process key, package id and version.
            var start = (StartJobMsg)((NotificationProcessor.MessageWrapperMsg)commands[0].ToIMessage()).Value;
            Assert.Equal((job, process, "Invoices", "1.0.2"), (start.Value.Id, start.Value.ProcessKey, start.Value.WorkflowFile.PackageId, start.Value.WorkflowFile.PackageVersion));
            var stop = (CancelJobMsg)((NotificationProcessor.MessageWrapperMsg)commands[1].ToIMessage()).Value;
            // The job key arrives as the message Value, and the server's Kill strategy arrives as
            // the robot's Kill.
            Assert.Equal((job, StopStrategy.Kill), (stop.Value, stop.Strategy));
            // NoneCommand maps to no message.
            Assert.Null(commands[2].ToIMessage());

            // Writes a server value with the API's settings and reads it as the robot's type T.
            T Read<T>(object value) => JsonParser.DeserializeObject<T>(JsonConvert.SerializeObject(value, server));
            // Each robot JobState except ForceStopping must have a server state of the same name
            // (Enum.Parse throws otherwise) that reads back as itself.
            foreach (var state in Enum.GetValues(typeof(JobState)).Cast<JobState>().Except(new[] { JobState.ForceStopping }))
                Assert.Equal(state, Read<JobState>(Enum.Parse(typeof(ServerJobState), state.ToString())));
            // The server's Terminating is the robot's ForceStopping.
            Assert.Equal(JobState.ForceStopping, Read<JobState>(ServerJobState.Terminating));
            // Four server states map onto three session states: Busy and Executing both read as
            // Busy, and Disconnected reads as Offline.
            Assert.Equal(new[] { SessionState.Available, SessionState.Busy, SessionState.Busy, SessionState.Offline },
                new[] { ServerRobotState.Available, ServerRobotState.Busy, ServerRobotState.Executing, ServerRobotState.Disconnected }.Select(s => Read<SessionState>(s)).ToArray());
        }
    }
}
