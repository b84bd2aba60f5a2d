/*
 * Drives the console entry point Program.Main in-process and checks its exit code and printed
 * text. Run swaps Console.Out for a string writer around each call, so every test reads what Main
 * printed. Tests that need a robot service point ServiceFactory.ServiceUrlSetting at a loopback
 * port through an environment variable and clear it afterwards. One test also attaches a trace
 * listener to read what Main logs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.Robot;
using UiPath.Robot.ArgCommands;
using Xunit;

namespace UiPath.Robot.Tests
{
    /// <summary>
    /// UiRobot.exe's Main: help, the validation of each command, and a command with no robot
    /// service to reach.
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>
        /// Help section headings. The invalid-combination test counts how many of them appear, to
        /// prove that only one command's help was printed.
        /// </summary>
        private static readonly string[] Headings =
        {
            "Service command:", "Restart command:", "Enable/Disable low level tracing:",
            "Licensing commands:", "Connect to server commands:", "Execution commands:"
        };

        /// <summary>
        /// Runs Main on a pool thread and waits up to 90 seconds, so a Main that never returns
        /// fails the test instead of hanging the run. The tuple holds Main's return value and all
        /// console text written meanwhile.
        /// </summary>
        private static (int exitCode, string output) Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console.SetOut is process-wide, so the previous writer is kept and put back in
            // finally, even when the wait assertion fails. Otherwise later output would keep going
            // into this writer.
            Console.SetOut(output);
            try
            {
                var task = Task.Run(() => Program.Main(args));
                Assert.True(task.Wait(TimeSpan.FromSeconds(90)), "UiRobot.exe did not end");
                // task.Result is read only after the wait has succeeded, so it does not block
                // here.
                return (task.Result, output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Help_PrintsEveryCommandWithItsOptions()
        {
            var (exitCode, output) = Run("--help");

            Assert.Equal(0, exitCode);
            foreach (var heading in Headings)
                Assert.Contains(heading, output);
            Assert.Contains("-f,-file\tWorkflow execution file", output);
            Assert.Contains("--enableLowLevel\tEnable low level tracing", output);
            Assert.Contains("UIRobot.exe --connect -url https://orchestrator.example/", output);
            // an option without help text stays hidden
            Assert.DoesNotContain("instanceId", output);
        }

        [Theory]
        [InlineData("'-url' is required when '-key' is set!", "Connect to server commands:", "--connect", "-key", "abc")]
        [InlineData("'-file' or '-instanceId' are required!", "Execution commands:", "--monitor")]
        [InlineData("Cannot use '--acquireLicense' when '--releaseLicense' is set!", "Licensing commands:", "--acquireLicense", "--releaseLicense")]
        public void InvalidCombination_PrintsTheRuleAndThatCommandsHelp(string message, string heading, params string[] args)
        {
            var (exitCode, output) = Run(args);

            Assert.Equal(1, exitCode);
            // The rule comes first, then a blank line, then that command's help heading. For
            // example, "--monitor" alone prints the "'-file' or '-instanceId'" rule followed by
            // "Execution commands:".
            Assert.StartsWith(message + "\n\n" + heading, output);
            // FindAll keeps the headings that occur in the output, and exactly one must remain, so
            // no other command's help was printed.
            Assert.Single(Array.FindAll(Headings, output.Contains));
        }

        [Fact]
        public void RequiredOption_MissingFailsValidation()
        {
            // A restart command object built without its flag set fails Validate directly, without
            // going through Main.
            var error = Assert.Throws<ArgumentException>(() => new ArgCommandRestart().Validate());
            Assert.Equal("'--restart' is required!", error.Message);
        }

        [Theory]
        [InlineData("Multiple argument commands are not allowed.", "--enableLowLevel", "--acquireLicense")]
        [InlineData("Command line argument not understood: -bogus", "-bogus")]
        public void CommandLineThatCannotBeParsed_IsReported(string message, params string[] args)
        {
            var (exitCode, output) = Run(args);

            Assert.Equal(1, exitCode);
            // Parse errors print "Error: " and the message rather than a rule and a heading, and
            // both cases end with exit code 1.
            Assert.StartsWith("Error: " + message, output);
        }

        [Fact]
        public void RobotKey_IsMaskedInTheLog()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // Trace.Listeners is global, so the listener is removed in finally to keep later tests
            // from writing into this log.
            Trace.Listeners.Add(listener);
            try
            {
                // The exit code and output are ignored here; only the trace text is checked.
                Run("--disconnect", "-key", "secret-robot-key");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // The logged command line keeps the option name but replaces the key value with three
            // asterisks.
            Assert.Contains("ConfigureCommandLine='--disconnect -key ***'", log.ToString());
            Assert.DoesNotContain("secret-robot-key", log.ToString());
        }

        [Fact]
        public void QuotedValueWithSpaces_ReachesTheCommand()
        {
            // The "-file:value" form is passed as a single argument. The error quotes the whole
            // path, spaces included, which shows the value reached the file check that rejects the
            // .txt extension.
            var (exitCode, output) = Run("-file:/tmp/My Project/Main.txt");

            Assert.Equal(1, exitCode);
            Assert.StartsWith("Error: Expecting a json, xaml or nupkg file, not /tmp/My Project/Main.txt.", output);
        }

        /// <summary>
        /// A job from a .xaml with JSON input reaches the robot service, and ends at its licence check.
        /// </summary>
        [Fact]
        public void JobWithJsonInput_ReachesTheServiceLicenceCheck()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so the in-process service can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Set before the service is constructed and before Main runs, so both see the same
            // address.
            Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, $"net.tcp://127.0.0.1:{port}/");
            var service = new UiPath.Service.RobotService();
            service.Start();
            try
            {
                var (exitCode, output) = Run("-file", Path.Combine(Path.GetTempPath(), "Main.xaml"), "-input", "{\"in_Name\": \"robot\"}");

                Assert.Equal(1, exitCode);
                Assert.StartsWith("Error: The robot license does not grant the ReceivesBackground permission.", output);
            }
            finally
            {
                service.Stop();
                // Setting the variable to null removes it, so later tests do not inherit this
                // address.
                Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, null);
            }
        }

        /// <summary>
        /// The address answers but is no robot service: the client starts the local service (which
        /// cannot listen there), retries, and reports that the service cannot be reached.
        /// </summary>
        [Fact]
        public void Command_WithNoServiceToReach_ReportsIt()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Accepts and at once closes each connection, so the address answers but never speaks
            // the service protocol. The loop ends when listener.Stop makes AcceptTcpClient throw
            // SocketException, and IsBackground keeps the thread from holding the process open.
            var accepting = new Thread(() =>
            {
                try { while (true) listener.AcceptTcpClient().Close(); } catch (SocketException) { }
            }) { IsBackground = true };
            accepting.Start();
            Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, $"net.tcp://127.0.0.1:{port}/");
            try
            {
                var (exitCode, output) = Run("--enableLowLevel");

                Assert.Equal(1, exitCode);
                Assert.Contains($"Error: cannot reach the UiPath Robot service at net.tcp://127.0.0.1:{port}/", output);
            }
            finally
            {
                // The variable is cleared first, and stopping the listener then ends the accept
                // thread.
                Environment.SetEnvironmentVariable(ServiceFactory.ServiceUrlSetting, null);
                listener.Stop();
            }
        }
    }
}
