/*
 * Hosts one in-process robot service on loopback ports for the whole test class and drives it
 * through a duplex proxy and plain channels. The fixture wraps the service's licence manager in a
 * gate, so each test chooses whether jobs stop at the licence check or go on to the executor.
 * Because the fixture is shared, each job test sets the gate itself. Job tests submit a tiny
 * workflow written into the fixture's temporary folder, then poll its status until it reaches the
 * wanted state or a timeout passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.Models.Service.Impl;
using UiPath.Models.Service.Models;
using UiPath.Service;
using UiPath.Service.Licenses;
using UiPath.Service.Settings;
using UiPath.Shared;
using Xunit;

namespace UiPath.Service.Tests
{
    /// <summary>
    /// Lets jobs past the licence check only while Behind is set; otherwise the service's own
    /// licence manager decides (and, with no licence here, refuses).
    /// </summary>
    internal class GateLicenseManager : ILicenseManager
    {
        /// <summary>
        /// The manager that every member is forwarded to, and CheckLicense too while Behind is
        /// false.
        /// </summary>
        public readonly LicenseManager Real;
        /// <summary>
        /// Read on each CheckLicense call, so tests set it just before submitting a job.
        /// </summary>
        public bool Behind;

        public GateLicenseManager(LicenseManager real) { Real = real; }

        public bool UseServerLicense => Real.UseServerLicense;
        public Task AcquireServerLicense(Guid robotKey, CancellationToken ct) => Real.AcquireServerLicense(robotKey, ct);
        public Task ReleaseServerLicense(Guid robotKey, CancellationToken ct) => Real.ReleaseServerLicense(robotKey, ct);
        /// <summary>
        /// When Behind is set, a completed task lets the check pass. Otherwise the real manager's
        /// check runs and its failure reaches the caller.
        /// </summary>
        public Task CheckLicense(Guid robotKey, CancellationToken ct) => Behind ? Task.FromResult(0) : Real.CheckLicense(robotKey, ct);
        public void RegisterProcForRelease(Guid robotKey, int autoReleaseProcessId) => Real.RegisterProcForRelease(robotKey, autoReleaseProcessId);
        public bool HasRegisteredProcForRelease(Guid robotKey) => Real.HasRegisteredProcForRelease(robotKey);
    }

    public sealed class ServiceHostFixture : IDisposable
    {
        /// <summary>
        /// The real manager is created with null and, as the licence tests show, holds no licence,
        /// so the check fails unless Behind is set.
        /// </summary>
        internal readonly GateLicenseManager Licenses = new GateLicenseManager(new LicenseManager(null));
        /// <summary>
        /// A folder unique to this fixture, named with a new Guid in "N" form (32 hex digits, no
        /// hyphens), so separate runs never share a settings file.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "svc-tests-" + Guid.NewGuid().ToString("N"));
        public readonly RobotService Service;
        public readonly UiPathDuplexProxy Proxy;

        public ServiceHostFixture()
        {
            Directory.CreateDirectory(Folder);
            // The address goes into the environment before the service and the proxy are created.
            Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, $"net.tcp://127.0.0.1:{FreePorts()}/");
            Service = new RobotService(new RobotSettings(SettingsPath), Licenses, null);
            Service.Start();
            Proxy = ServiceFactory.Instance.GetDuplexProxy();
            // Mono's duplex channel connects when created, and the service accepts no other
            // connection (the tests' plain channels) until that one has sent its first call.
            Proxy.IsAlive();
        }

        /// <summary>
        /// A free port whose next one (the executors' endpoint) is free too.
        /// </summary>
        private static int FreePorts()
        {
            // Retries until a pair fits. For example, if the system hands out 40000 and 40001 is
            // taken, Start on the second listener throws SocketException, the first is released in
            // finally, and the loop asks again.
            while (true)
            {
                var first = new TcpListener(IPAddress.Loopback, 0);
                first.Start();
                var port = ((IPEndPoint)first.LocalEndpoint).Port;
                try
                {
                    var next = new TcpListener(IPAddress.Loopback, port + 1);
                    next.Start();
                    next.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    // Both ports are released before returning; they are only known to have been
                    // free at that moment.
                    first.Stop();
                }
            }
        }

        public string SettingsPath => Path.Combine(Folder, "UiPath.settings");

        public void Dispose()
        {
            // The service is stopped before its folder is deleted, since the settings file lives
            // there. Delete with true removes the folder together with its contents.
            Service.Stop();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit creates one ServiceHostFixture for all tests in this class and passes it to each test
    /// instance. Those tests run one at a time, so they take turns with the same service and gate.
    /// </summary>
    public class ServiceHostTests : IClassFixture<ServiceHostFixture>
    {
        /// <summary>
        /// Upper bound for each polling wait below.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly ServiceHostFixture _host;
        private UiPathDuplexProxy Proxy => _host.Proxy;

        public ServiceHostTests(ServiceHostFixture host)
        {
            _host = host;
        }

        private JobModel SampleJob(Dictionary<string, object> input = null)
        {
            var file = Path.Combine(_host.Folder, "Main.xaml");
            // Each call rewrites the same minimal workflow file; InputArguments stays null unless
            // an input is given.
            File.WriteAllText(file, "<Activity />");
            return new JobModel { WorkflowFile = new WorkflowFileInfo(file), InputArguments = input, ProjectName = "Sample" };
        }

        [Fact]
        public void Settings_round_trip_through_the_service_and_its_file()
        {
            Proxy.SetSettingValue(SettingsName.LowLevelTracing, true);
            Assert.Equal(true, Proxy.GetSettingValue(SettingsName.LowLevelTracing));
            // The setting is also persisted as JSON in the fixture's settings file.
            Assert.Contains("\"LowLevelTracing\": true", File.ReadAllText(_host.SettingsPath));
            // Put back to false so later tests see tracing off.
            Proxy.SetSettingValue(SettingsName.LowLevelTracing, false);
            Assert.Equal(false, Proxy.GetSettingValue(SettingsName.LowLevelTracing));
        }

        [Fact]
        public void Service_state_reports_no_connection_and_no_local_licence()
        {
            var state = JsonParser.DeserializeObject<ServiceState>(Proxy.GetServiceState());
            // No server connection has been made, and the real licence manager holds no licence.
            Assert.Equal(ConnectionState.Disconnected, state.ConnectionState);
            Assert.False(state.HasLicense);
        }

        [Fact]
        public void A_job_stops_at_the_licence_check_with_the_service_message()
        {
            // With the gate closed, the real check runs and refuses, and its message arrives as
            // the fault's message.
            _host.Licenses.Behind = false;
            var fault = Assert.ThrowsAny<FaultException>(() => Proxy.StartJob(SampleJob()));
            Assert.Equal("The robot license does not grant the ReceivesBackground permission.", fault.Message);
        }

        /// <summary>
        /// Jobs are followed over the plain contract: Mono's WCF hands the replies of two-way
        /// callbacks on a duplex channel to the service's receive loop, so a duplex client gets no
        /// completion callback here.
        /// </summary>
        private static IUiPathRemoteContract Plain()
            => new ChannelFactory<IUiPathRemoteContract>(ServiceFactory.Instance.RetrieveServiceEndpoint(false, typeof(IUiPathRemoteContract), "StandardClient", "UiPath.Broker.UiPathRemote")).CreateChannel();

        /// <summary>
        /// Polls QueryJob every 100 ms until the status matches and, when tracked is set, an
        /// execution point has been reported, or until Timeout passes. It returns the last status
        /// either way, so callers assert on it themselves.
        /// </summary>
        private static JobStatus WaitFor(IUiPathRemoteContract service, string id, ExecutionStatus status, bool tracked = false)
        {
            var deadline = DateTime.Now + Timeout;
            JobStatus current;
            // The assignment inside the condition keeps the latest status, which is returned once
            // the loop ends.
            while (((current = JsonParser.DeserializeObject<JobStatus>(service.QueryJob(id))).ExecutionStatus != status || (tracked && current.ExecutionPoint == null)) && DateTime.Now < deadline)
                Thread.Sleep(100);
            return current;
        }

        [Fact]
        public void A_job_behind_the_licence_check_runs_in_the_executor_to_completion()
        {
            _host.Licenses.Behind = true;
            var service = Plain();
            // The job goes over the plain contract as a serialized stream, and the returned id is
            // used for every query.
            var id = service.StartJob(JsonParser.SerializeObjectToStream(SampleJob(new Dictionary<string, object> { { "in_Name", "robot" } })));
            var status = WaitFor(service, id, ExecutionStatus.Stopped);
            Assert.Equal(ExecutionStatus.Stopped, status.ExecutionStatus);
            // The completed result carries the job id as Token and echoes the input argument under
            // Output.
            var result = Newtonsoft.Json.Linq.JObject.Parse(status.CompletedResult);
            Assert.Equal(id, (string)result["Token"]);
            Assert.Equal("robot", (string)result["Output"]["in_Name"]);
        }

        /// <summary>
        /// Callback that records each log message and ignores the other notifications;
        /// OnTrackReceived answers false.
        /// </summary>
        private class LogCallback : UiPath.Service.Core.IRemoteCallback
        {
            /// <summary>
            /// A concurrent queue, since OnLog may be called on threads other than the test's.
            /// </summary>
            public readonly System.Collections.Concurrent.ConcurrentQueue<string> Logs = new System.Collections.Concurrent.ConcurrentQueue<string>();
            public string ClientFriendlyName => "test";
            public void OnJobStatusUpdate(Guid jobKey, Guid releaseKey, bool topLevel, JobStatus jobStatus) { }
            public bool OnTrackReceived(Guid jobKey, string trackRecord) => false;
            public void OnLog(Guid jobKey, Guid robotKey, string logMessage) => Logs.Enqueue(logMessage);
            public void OnPackagesUpdated() { }
        }

        /// <summary>
        /// What the executor logs reaches the job's clients (and through them the server, whose log
        /// service reads each entry's "message") as log records.
        /// </summary>
        [Fact]
        public void A_job_logs_reach_its_clients_as_log_records()
        {
            _host.Licenses.Behind = true;
            var callback = new LogCallback();
            // The probe handles PrepareJobForExecutionMsg by adding the callback to the job about
            // to run, so this job's logs reach it. It returns an already completed task.
            var probe = new Probe(new Dictionary<Type, Func<UiPath.Service.Core.IMessage, Task>>
            {
                { typeof(Messages.Execution.PrepareJobForExecutionMsg), m => { ((Messages.Execution.PrepareJobForExecutionMsg)m).AddCallback(callback); return Task.FromResult(0); } }
            });
            // Registered before the job starts so the message is seen, and removed in finally so
            // later jobs are not handled by it.
            _host.Service.Dispatcher.RegisterHandler(probe);
            try
            {
                var service = Plain();
                var id = service.StartJob(JsonParser.SerializeObjectToStream(SampleJob()));
                WaitFor(service, id, ExecutionStatus.Stopped);
                var deadline = DateTime.Now + Timeout;
                // Logs may still arrive after the job has stopped, so the test waits up to Timeout
                // for two of them.
                while (callback.Logs.Count < 2 && DateTime.Now < deadline)
                    Thread.Sleep(50);
                Assert.Equal(2, callback.Logs.Count);
                // Each log is a JSON record; the first one's message field names the project set
                // in SampleJob.
                Assert.Equal("Sample execution started", (string)Newtonsoft.Json.Linq.JObject.Parse(callback.Logs.First())["message"]);
            }
            finally
            {
                _host.Service.Dispatcher.RemoveHandler(probe);
            }
        }

        /// <summary>
        /// A debug job waits at its first tracking record, so it can be listed, queried and
        /// cancelled while it runs.
        /// </summary>
        [Fact]
        public void A_running_job_is_listed_queried_and_cancelled()
        {
            _host.Licenses.Behind = true;
            var service = Plain();
            var job = SampleJob();
            job.Debug = true;
            var id = service.StartJob(JsonParser.SerializeObjectToStream(job));
            // tracked: true waits until the job both runs and has reported an execution point, so
            // the debug job is held mid-run while it is listed and cancelled.
            var status = WaitFor(service, id, ExecutionStatus.Running, tracked: true);
            Assert.Equal(ExecutionStatus.Running, status.ExecutionStatus);
            Assert.Contains("Main", status.ExecutionPoint);
            Assert.Contains(JsonParser.DeserializeObject<List<JobModel>>(service.ListJobs()), j => j.Id.ToString() == id);

            service.CancelJob(id);
            Assert.Equal(ExecutionStatus.Killed, WaitFor(service, id, ExecutionStatus.Killed).ExecutionStatus);
            // Once killed, the job no longer appears in the list.
            Assert.DoesNotContain(JsonParser.DeserializeObject<List<JobModel>>(service.ListJobs()), j => j.Id.ToString() == id);
            // A well-formed but unknown id reports NotStarted rather than failing, while an id
            // that is not a Guid causes a fault.
            Assert.Equal(ExecutionStatus.NotStarted, JsonParser.DeserializeObject<JobStatus>(service.QueryJob(Guid.NewGuid().ToString())).ExecutionStatus);
            Assert.ThrowsAny<FaultException>(() => service.QueryJob("not-a-job-id"));
        }

        [Fact]
        public void Connecting_to_a_server_that_does_not_answer_reports_the_client_error()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is released at once, so nothing listens there and the connection attempt
            // fails.
            listener.Stop();
            var info = JsonParser.SerializeObject(new ConnectionInfoLicenceKey("key", $"http://127.0.0.1:{port}/"));
            var fault = Assert.ThrowsAny<FaultException>(() => Proxy.ConnectToServer(info));
            // (?i) makes the match case-insensitive, and either word is accepted.
            Assert.Matches("(?i)refused|connect", fault.Message);
            // The failed attempt leaves the service disconnected.
            Assert.Equal(ConnectionState.Disconnected, JsonParser.DeserializeObject<ServiceState>(Proxy.GetServiceState()).ConnectionState);
        }
    }
}
