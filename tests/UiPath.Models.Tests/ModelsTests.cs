/*
 * Checks what one side of the robot service reads back after the other side serializes or formats
 * shared model values. It covers job payloads, package file names, the two kinds of connection
 * info, log records and the service endpoint address. Each test builds a value, sends it through
 * JsonParser or the log formatter as the sender would, and asserts on the object the receiver
 * rebuilds. The endpoint test sets a process-wide environment variable and clears it in finally,
 * so later tests see the default address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UiPath.Models;
using UiPath.Models.Logging;
using UiPath.Models.Service.Impl;
using UiPath.Shared;
using Xunit;

namespace UiPath.Models.Tests
{
    /// <summary>
    /// What the proxies and the robot service send each other: jobs, connection info, log records,
    /// and where the service is reached.
    /// </summary>
    public class ModelsTests
    {
        [Fact]
        public void StartJobPayload_KeepsTheJobAsTheServiceReadsIt()
        {
            var job = new JobModel
            {
                WorkflowFile = new WorkflowFileInfo("/projects/Invoice.Process.1.0.2.3.nupkg"),
                InputArguments = new Dictionary<string, object> { { "in", "value" } },
                Type = JobType.User
            };

            string json;
            // Serializes to a stream as the sender does, then reads the stream back as text for
            // the plain deserializer.
            using (var reader = new StreamReader(JsonParser.SerializeObjectToStream(job)))
                json = reader.ReadToEnd();
            var read = JsonParser.SimpleDeserializeObject<JobModel>(json);

            Assert.Equal("Invoice.Process", read.WorkflowFile.PackageId);
            Assert.Equal("1.0.2.3", read.WorkflowFile.PackageVersion);
            Assert.True(read.WorkflowFile.IsNugetPackage);
            Assert.Equal("value", read.InputArguments["in"]);
        }

        [Fact]
        public void PackageFile_WithTheServersThreePartVersionIsNamedByIt()
        {
            // A three-part version splits the same way: "Invoices.1.0.2" gives id "Invoices" and
            // version "1.0.2".
            var file = new WorkflowFileInfo("/packages/Invoices.1.0.2.nupkg");

            Assert.Equal("Invoices", file.PackageId);
            Assert.Equal("1.0.2", file.PackageVersion);
        }

        [Fact]
        public void ConnectionInfo_IsReadBackAsItsOwnKind()
        {
            // FromJsonValue must choose the concrete subtype from the JSON alone, because both
            // values come back typed as the base class.
            var key = ConnectionInfo.FromJsonValue(JsonParser.SerializeObject(new ConnectionInfoLicenceKey("robot-key", "https://server.local/")));
            var connectionString = ConnectionInfo.FromJsonValue(JsonParser.SerializeObject(new ConnectionInfoConnectionString("https://server.local/data")));

            var licenceKey = Assert.IsType<ConnectionInfoLicenceKey>(key);
            Assert.Equal(("robot-key", "https://server.local/"), (licenceKey.LicenceKey, licenceKey.ServerUrl));
            Assert.Equal("https://server.local/data", Assert.IsType<ConnectionInfoConnectionString>(connectionString).ConnectionString);
            // A bare ConnectionInfo names no kind, and a licence key whose server url is only
            // whitespace fails ThrowIfInvalid. Both throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => ConnectionInfo.FromJsonValue(JsonParser.SerializeObject(new ConnectionInfo())));
            Assert.Throws<InvalidOperationException>(() => new ConnectionInfoLicenceKey("robot-key", " ").ThrowIfInvalid());
        }

        [Theory]
        [InlineData(TraceEventType.Critical, LogLevel.Fatal)]
        [InlineData(TraceEventType.Warning, LogLevel.Warn)]
        [InlineData(TraceEventType.Information, LogLevel.Info)]
        [InlineData(TraceEventType.Verbose, LogLevel.Trace)]
        public void LogRecord_ReachesTheClientWithItsLevelAndMessage(TraceEventType eventType, LogLevel level)
        {
            // Processes and then formats the record the way the service does, so LogEventArgs
            // parses the same string a client would receive.
            var record = new JsonLogFormatter().Format(new JsonLogProcessor().ProcessLog("Invoice saved", eventType, TraceSourceNames.WorkflowUser));

            var log = new LogEventArgs(record);

            // Each row maps a TraceEventType to a LogLevel; for example Critical becomes Fatal and
            // Verbose becomes Trace.
            Assert.Equal(level, log.Level);
            Assert.Equal("Invoice saved", log.ShortMessage);
            // FormattedMessage keeps the raw record exactly as received.
            Assert.Equal(record, log.FormattedMessage);
        }

        [Fact]
        public void ServiceEndpoint_IsOnTheConfiguredAddress()
        {
            var endpoint = ServiceFactory.Instance.RetrieveServiceEndpoint(true, typeof(IUiPathRemoteDuplexContract), "DefaultDuplexEndpoint", "UiPath.Broker.UiPathRemote");
            Assert.Equal("net.tcp://127.0.0.1:8733/UiPath.Broker.UiPathRemote/DefaultDuplexEndpoint", endpoint.Address.Uri.ToString());
            Assert.Equal(typeof(IUiPathRemoteDuplexCallback), endpoint.Contract.CallbackContractType);

            // With the setting pointed at an http address, the standard client lookup throws an
            // error starting with "Invalid configuration".
            Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, "http://127.0.0.1:8733/");
            try
            {
                var error = Assert.Throws<InvalidOperationException>(() => ServiceFactory.Instance.RetrieveServiceEndpoint(true, typeof(IUiPathRemoteContract), "StandardClient", "UiPath.Broker.UiPathRemote"));
                Assert.StartsWith("Invalid configuration", error.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, null);
            }
        }
    }
}
