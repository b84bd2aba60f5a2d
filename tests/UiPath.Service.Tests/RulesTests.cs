/*
 * Tests the service's message dispatcher and the parts built on it: heartbeat command handling,
 * resending job states, package install, the disk log queue and the credential store. Probe routes
 * chosen message types to given actions and records each message, so tests can wait for and
 * inspect what reached the job side. Each dispatcher test calls Run, then registers handlers, and
 * calls Stop in finally. DispatchMessage returns a task that faults with a handler's exception.
 * Effects that finish later are polled for with WaitUntil, which fails after 20 seconds. Temp
 * folders and environment variables are per test and removed in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UiPath.Models;
using UiPath.Service.Core;
using UiPath.Service.Impl;
using UiPath.Service.Licenses;
using UiPath.Service.Messages;
using UiPath.Service.Orchestrator;
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Orchestrator.Impl;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Service.Orchestrator.Logging;
using UiPath.Service.Orchestrator.Models;
using UiPath.Service.Orchestrator.Notifications;
using UiPath.Service.Settings;
using UiPath.Service.Utils;
using Xunit;
using static UiPath.Service.Messages.Execution;
using static UiPath.Service.Messages.Remote;
using static UiPath.Service.Messages.Robot;

namespace UiPath.Service.Tests
{
    /// <summary>
    /// The int payload lets many separate messages of one type be dispatched and counted.
    /// </summary>
    internal class Ping : ValueMessage<int>
    {
        public Ping(int value) : base(value) { }
    }

    /// <summary>
    /// Answers the message types it is given with an action, recording what it saw.
    /// </summary>
    internal class Probe : BaseHandlerImpl
    {
        /// <summary>
        /// One action per message type; CreateRoutingTable wraps each action before adding it to
        /// the routing table.
        /// </summary>
        private readonly Dictionary<Type, Func<IMessage, Task>> _actions;
        /// <summary>
        /// Concurrent because handlers run on the dispatcher's thread while the test reads the
        /// queue from its own thread.
        /// </summary>
        public readonly ConcurrentQueue<IMessage> Seen = new ConcurrentQueue<IMessage>();

        public Probe(Dictionary<Type, Func<IMessage, Task>> actions) { _actions = actions; }

        /// <summary>
        /// Each route records the message before it runs the action, so a message counts as seen
        /// even if the action throws. The cancellation token is not passed on.
        /// </summary>
        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
        {
            foreach (var action in _actions)
                routingTable.Add(action.Key, (m, ct) => { Seen.Enqueue(m); return action.Value(m); });
        }
    }

    public class RulesTests
    {
        private static void WaitUntil(Func<bool> condition)
        {
            // Checks every 50 ms until the condition holds or 20 seconds pass; the final check
            // fails with "timed out".
            var deadline = DateTime.Now.AddSeconds(20);
            while (!condition() && DateTime.Now < deadline)
                Thread.Sleep(50);
            Assert.True(condition(), "timed out");
        }

        [Fact]
        public async Task Dispatcher_runs_all_handlers_on_one_thread_and_returns_their_faults()
        {
            var dispatcher = new MessageDispatcher();
            dispatcher.Run();
            try
            {
                var threads = new ConcurrentBag<int>();
                // Records the thread id both before and after an await, so a continuation running
                // on any other thread would show up as a second id.
                Func<IMessage, Task> work = async m =>
                {
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                    await Task.Delay(5);
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                };
                var first = new Probe(new Dictionary<Type, Func<IMessage, Task>> { { typeof(Ping), work } });
                // The second probe throws synchronously on Shutdown, so the test can check that
                // the dispatch task faults with the handler's own exception.
                var second = new Probe(new Dictionary<Type, Func<IMessage, Task>> { { typeof(Ping), work }, { typeof(Shutdown), m => throw new InvalidOperationException("handler failed") } });
                dispatcher.RegisterHandler(first).RegisterHandler(second);

                // Dispatches 20 pings at once from thread-pool threads, and both probes must see
                // all 20.
                await Task.WhenAll(Enumerable.Range(0, 20).Select(i => Task.Run(() => dispatcher.DispatchMessage(new Ping(i)))));

                Assert.Equal(20, first.Seen.Count);
                Assert.Equal(20, second.Seen.Count);
                // All 80 recorded ids, two for each of the 40 handler runs, are one thread, and
                // that thread is not the test's thread.
                Assert.Single(threads.Distinct());
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, threads.First());
                var fault = await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.DispatchMessage(new Shutdown()));
                Assert.Equal("handler failed", fault.Message);
            }
            finally
            {
                dispatcher.Stop();
            }
        }

        /// <summary>
        /// Only the monitoring, configuration and queues urls and a licence key are set. The queues
        /// url is later expected in the started job's Extension.
        /// </summary>
        private class ServerSettings : IOrchestratorSettings
        {
            public string SignalRHubUrl => null;
            public string SignalRHubName => null;
            public string LoggingUrl => null;
            public string DeploymentUrl => null;
            public string NugetApiKey => null;
            public string ActivitiesFeed => null;
            public string MonitoringUrl => "http://127.0.0.1/monitoring";
            public string ConfigurationUrl => "http://127.0.0.1/configuration";
            public string QueuesUrl => "http://127.0.0.1/queues";
            public string LicenseKey => "key";
        }

        /// <summary>
        /// Data is null for a command with no action. Otherwise the anonymous action object becomes
        /// a JObject, so its property names must match what the processor reads.
        /// </summary>
        private static RobotCommand Command(Guid robot, string name, object action = null)
            => new RobotCommand { RobotKey = robot, RobotName = name, UserName = "user", Data = action == null ? null : JObject.FromObject(action) };

        /// <summary>
        /// The commands a heartbeat brings back add, update and remove this machine's robots and
        /// start and stop their jobs.
        /// </summary>
        [Fact]
        public async Task Heartbeat_commands_reconcile_the_robots_and_start_and_stop_jobs()
        {
            var dispatcher = new MessageDispatcher();
            dispatcher.Run();
            var folder = Path.Combine(Path.GetTempPath(), "hb-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Robot settings go to a JSON file in a per-test folder that is not created here;
                // finally deletes the folder only if it exists.
                var robots = new RobotManager(dispatcher, new LicenseManager(dispatcher), new RobotSettings(Path.Combine(folder, "s.json")));
                // Answers QueryJobMsg with a NotStarted status and accepts start and cancel
                // messages.
                var jobs = new Probe(new Dictionary<Type, Func<IMessage, Task>>
                {
                    { typeof(QueryJobMsg), m => { ((QueryJobMsg)m).Response = new JobStatus { ExecutionStatus = ExecutionStatus.NotStarted }; return Task.FromResult(0); } },
                    { typeof(StartJobMsg), m => Task.FromResult(0) },
                    { typeof(CancelJobMsg), m => Task.FromResult(0) },
                });
                var processor = new NotificationProcessor(dispatcher, null, new ServerSettings(), null);
                dispatcher.RegisterHandler(jobs).RegisterHandler(processor);
                // Reads the current robots by dispatching RobotsStatusMsg and listing the response
                // a handler filled in.
                Func<Task<List<RobotStatus>>> status = async () =>
                {
                    var msg = new RobotsStatusMsg();
                    await dispatcher.DispatchMessage(msg);
                    return msg.Response.ToList();
                };
                Func<IRobotCommand[], Task> heartbeat = cmds => dispatcher.DispatchMessage(new NotificationProcessor.ProcessCommandsMsg(cmds));
                Guid a = Guid.NewGuid(), b = Guid.NewGuid(), job = Guid.NewGuid(), process = Guid.NewGuid();

                // A command for an unknown key adds a robot with that name.
                await heartbeat(new[] { Command(a, "first") });
                Assert.Equal("first", (await status()).Single(r => r.RobotKey == a).RobotName);

                // The same key with a new name renames the robot instead of adding a second one.
                // The StartJobMsg can arrive after the heartbeat task completes, hence the wait.
                await heartbeat(new[] { Command(a, "renamed", new { Type = RobotActionType.StartProcess, PackageId = "Invoices", PackageVersion = "1.0.2", JobKey = job, ProcessKey = process }) });
                Assert.Equal("renamed", (await status()).Single().RobotName);
                WaitUntil(() => jobs.Seen.OfType<StartJobMsg>().Any());
                var start = jobs.Seen.OfType<StartJobMsg>().Single().Value;
                // The start message carries the job key as Id, the robot key, the process key and
                // the package id.
                Assert.Equal((job, a, process, "Invoices"), (start.Id, start.RobotId, start.ProcessKey, start.WorkflowFile.PackageId));
                Assert.Equal("http://127.0.0.1/queues", start.Extension["QueuesSvcUrl"]);

                // A heartbeat that lists only robot b removes a and adds b. Its StopProcess action
                // leads to a CancelJobMsg for the job with the soft-stop strategy.
                await heartbeat(new[] { Command(b, "second", new { Type = RobotActionType.StopProcess, JobKey = job, StopStrategy = StopStrategy.SoftStop }) });
                Assert.Equal(new[] { b }, (await status()).Select(r => r.RobotKey));
                WaitUntil(() => jobs.Seen.OfType<CancelJobMsg>().Any());
                var stop = jobs.Seen.OfType<CancelJobMsg>().Single();
                Assert.Equal((job, StopStrategy.SoftStop), (stop.Value, stop.Strategy));
            }
            finally
            {
                dispatcher.Stop();
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A server that cannot be reached for the first job state report, then records what it is sent.
        /// </summary>
        private class JobStateServer : IOrchestratorClient
        {
            public readonly ConcurrentQueue<HeartbeatData> Received = new ConcurrentQueue<HeartbeatData>();
            /// <summary>
            /// Incremented with Interlocked, so exactly one call, the first, fails, whichever
            /// thread makes it.
            /// </summary>
            public int Calls;

            public Task SubmitJobStateAsync(IEnumerable<HeartbeatData> hbtsData, CancellationToken ct)
            {
                // The first call fails as an unreachable server would; every later call records
                // the states it was given.
                if (Interlocked.Increment(ref Calls) == 1)
                    throw new System.Net.Http.HttpRequestException("server unreachable");
                foreach (var data in hbtsData)
                    Received.Enqueue(data);
                return Task.FromResult(0);
            }

            /// <summary>
            /// Only job state submission is used here; every other member throws, so an unexpected
            /// call fails the test.
            /// </summary>
            public Task<IEnumerable<IRobotCommand>> SubmitHeartbeatAsync(IEnumerable<HeartbeatData> hbtsData, CancellationToken ct) => throw new NotSupportedException();
            public Task<IEnumerable<RobotDetails>> ConnectAsync(string licenseKey, CancellationToken ct) => throw new NotSupportedException();
            public Task DisconnectAsync(IEnumerable<HeartbeatData> robotsStatus, CancellationToken ct) => throw new NotSupportedException();
            public Task<List<PublishedProcess>> GetAssociatedProcesses(string robotKey, CancellationToken ct) => throw new NotSupportedException();
            public Task<IOrchestratorSettings> GetSettingsAsync(string configurationUrl, string licenseKey, CancellationToken ct) => throw new NotSupportedException();
            public Task SubmitLogEvents(string message, Guid robotKey, CancellationToken ct) => throw new NotSupportedException();
            public Task SubmitBatchLogs(IEnumerable<string> messages, Guid robotKey, CancellationToken ct) => throw new NotSupportedException();
            public Task AcquireLicense(Guid robotKey, CancellationToken ct) => throw new NotSupportedException();
            public Task ReleaseLicense(Guid robotKey, CancellationToken ct) => throw new NotSupportedException();
            public IOrchestratorVersion VersionManager => null;
            public bool SucceededLastConnection => true;
        }

        /// <summary>
        /// A job's final state that the server could not take is sent again on the next wake.
        /// </summary>
        [Fact]
        public async Task A_final_job_state_the_server_missed_is_sent_again()
        {
            var dispatcher = new MessageDispatcher();
            dispatcher.Run();
            // Registers a handler for CheckLicenseForReleaseMsg, so any such message dispatched
            // during the test completes.
            dispatcher.RegisterHandler(new Probe(new Dictionary<Type, Func<IMessage, Task>> { { typeof(CheckLicenseForReleaseMsg), m => Task.FromResult(0) } }));
            var server = new JobStateServer();
            var generator = new HeartbeatGenerator(dispatcher, server);
            await generator.Init();
            try
            {
                var job = Guid.NewGuid();
                await generator.UpdateJobState(job, Guid.NewGuid(), new JobStatus { ExecutionStatus = ExecutionStatus.Successful });
                // Waits for the failed first call before signalling, so the state that arrives
                // must come from the next wake.
                WaitUntil(() => server.Calls == 1);
                // Wakes the generator. The second call succeeds and must bring the missed state.
                generator.SignalStatusUpdate();

                WaitUntil(() => server.Received.Any());
                // Exactly one state arrives, the job's Successful status reported as
                // JobState.Successful.
                Assert.Equal((job, JobState.Successful), (server.Received.Single().JobKey, server.Received.Single().JobState));
            }
            finally
            {
                await generator.Shutdown();
                dispatcher.Stop();
            }
        }

        /// <summary>
        /// A package whose framework groups list the same dependency installs, and the dependency
        /// is given with its lower bound.
        /// </summary>
        [Fact]
        public async Task A_package_with_a_dependency_in_several_framework_groups_installs()
        {
            var folder = Path.Combine(Path.GetTempPath(), "feed-" + Guid.NewGuid().ToString("N"));
            // The feed is a plain folder of .nupkg files. readme.txt sits outside it, so the feed
            // holds only packages.
            var feed = Path.Combine(folder, "feed");
            Directory.CreateDirectory(feed);
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "dep");
            try
            {
                // Builds a 1.0.0 package with one content file. For each framework name given, it
                // adds a dependency set on Dep with spec "1.0.0", which in NuGet means version
                // 1.0.0 or higher. Dep itself is built with no frameworks and so has no
                // dependencies.
                void Pack(string id, params string[] frameworks)
                {
                    var builder = new NuGet.PackageBuilder { Id = id, Version = new NuGet.SemanticVersion("1.0.0"), Description = id };
                    builder.Authors.Add("robot");
                    builder.Files.Add(new NuGet.PhysicalPackageFile { SourcePath = Path.Combine(folder, "readme.txt"), TargetPath = "content/readme.txt" });
                    foreach (var framework in frameworks)
                        builder.DependencySets.Add(new NuGet.PackageDependencySet(new System.Runtime.Versioning.FrameworkName(framework),
                            new[] { new NuGet.PackageDependency("Dep", NuGet.VersionUtility.ParseVersionSpec("1.0.0")) }));
                    using (var stream = File.Create(Path.Combine(feed, id + ".1.0.0.nupkg")))
                        builder.Save(stream);
                }
                Pack("Dep");
                Pack("Main", ".NETFramework,Version=v4.5", ".NETFramework,Version=v4.6");

                // The returned map gives each dependency's resolved version.
                var dependencies = await new UiPath.Project.Deploy.NugetManager(feed).Install(Path.Combine(folder, "packages"), "Main", "1.0.0");

                // Dep, listed under both the 4.5 and the 4.6 groups, resolves once, to 1.0.0 given
                // as a four-part Version.
                Assert.Equal(new Version(1, 0, 0, 0), dependencies["Dep"]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Logs are sent from the disk queue in per-robot batches of at most the batch size, in order,
        /// and a batch the server refuses stays queued and is sent again.
        /// </summary>
        [Fact]
        public async Task Log_queue_sends_batches_per_robot_and_keeps_what_fails()
        {
            var file = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"), "queue.db");
            var sent = new ConcurrentQueue<(Guid Robot, string[] Logs)>();
            var refused = 0;
            // A batch size of 3 limits every send to three logs at most.
            var logger = new BatchedDiskLogger(3);
            // Initialize must succeed. Interlocked.Exchange swaps in 1 and returns the old 0 only
            // once, so only the first batch is refused; every later batch is recorded.
            Assert.True(logger.Initialize(file, (logs, robot, ct) =>
            {
                if (Interlocked.Exchange(ref refused, 1) == 0)
                    throw new InvalidOperationException("server refused");
                sent.Enqueue((robot, logs.ToArray()));
                return Task.FromResult(0);
            }));
            try
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                // Mixes the two robots: a gets four logs and b gets two, so a needs at least two
                // batches.
                foreach (var (robot, text) in new[] { (a, "a1"), (a, "a2"), (b, "b1"), (a, "a3"), (a, "a4"), (b, "b2") })
                    logger.WriteLog(new LogData(text, robot));
                // Waits until all six logs are recorded, which includes the refused batch being
                // sent again.
                WaitUntil(() => sent.Sum(s => s.Logs.Length) == 6);
                Assert.All(sent, s => Assert.InRange(s.Logs.Length, 1, 3));
                // For each robot, the joined batches keep write order, so a refused batch is sent
                // again before that robot's later logs.
                Assert.Equal(new[] { "a1", "a2", "a3", "a4" }, sent.Where(s => s.Robot == a).SelectMany(s => s.Logs));
                Assert.Equal(new[] { "b1", "b2" }, sent.Where(s => s.Robot == b).SelectMany(s => s.Logs));
            }
            finally
            {
                await logger.Shutdown();
                Directory.Delete(Path.GetDirectoryName(file), true);
            }
        }

        [Fact]
        public void Credential_store_finds_credentials_by_id_and_by_target()
        {
            var home = Path.Combine(Path.GetTempPath(), "creds-" + Guid.NewGuid().ToString("N"));
            // Points XDG_DATA_HOME at a new temp folder so anything the store keeps under that
            // variable lands in a per-test folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                var store = new CredentialStore();
                // An identity with no id and a password is stored under a new id, and its user
                // name comes back upper-cased.
                var id = store.ValidateAuthentication(new UserIdentity(@"corp\jdoe", "secret", Guid.Empty, null, IntPtr.Zero));
                Assert.Equal(@"CORP\JDOE", store.GetCredential(id).UserName);
                // The same user with the stored id and no password gets that id back.
                Assert.Equal(id, store.ValidateAuthentication(new UserIdentity(@"corp\jdoe", null, id, null, IntPtr.Zero)));
                // A different user presenting that id is refused with an Exception that names the
                // upper-cased user.
                var other = Assert.Throws<Exception>(() => store.ValidateAuthentication(new UserIdentity(@"corp\ann", null, id, null, IntPtr.Zero)));
                Assert.Contains(@"CORP\ANN", other.Message);

                CredentialsHelper.StorePlainCredential("mary", "pw");
                // A credential stored under a target is found by an identity that gives that
                // target, and its two-character password comes back.
                var fromTarget = store.ValidateAuthentication(new UserIdentity("mary", null, Guid.Empty, "mary", IntPtr.Zero));
                Assert.Equal(2, store.GetCredential(fromTarget).Password.Length);
                // A target with nothing stored under it throws.
                Assert.Throws<Exception>(() => store.ValidateAuthentication(new UserIdentity("bob", null, Guid.Empty, "bob", IntPtr.Zero)));

                // An identity with only a user name gets Guid.Empty instead of an exception.
                Assert.Equal(Guid.Empty, store.ValidateAuthentication(new UserIdentity("bob")));
                // Erasing returns true, and the id then resolves to null.
                Assert.True(store.EraseCredential(id));
                Assert.Null(store.GetCredential(id));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                if (Directory.Exists(home))
                    Directory.Delete(home, true);
            }
        }
    }
}
