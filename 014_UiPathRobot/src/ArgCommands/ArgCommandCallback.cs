/*
 * Carries out UiRobot.exe's console commands. Every DoAction_ method except WriteMessage and
 * Service wraps its work in Run, which turns any exception into one console error line and a false
 * result. Commands that talk to the robot service share one BrokerClient. It is created on first
 * use, so Restart, which only uses the Windows service controller, builds no proxy. Execute either
 * queries an existing job by id or starts a workflow and blocks until completion is reported.
 * Service hosts the service in this process until it is stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using UiPath.Configuration;
using UiPath.Models;
using UiPath.Models.Service;
using UiPath.Models.Service.Impl;
using UiPath.Robot.Agent;
using UiPath.Shared;

namespace UiPath.Robot.ArgCommands
{
    /// <summary>
    /// UiRobot.exe's actions for its commands: each one reaches the robot service through the
    /// BrokerClient and writes its result to the console.
    /// </summary>
    public class ArgCommandCallback : IArgCommandCallback
    {
        private BrokerClient _client;

        /// <summary>
        /// The client is created lazily; the null check is not synchronised.
        /// </summary>
        private BrokerClient Client => _client ?? (_client = new BrokerClient());

        public void DoAction_WriteMessage(string message)
        {
            Console.WriteLine(message);
        }

        public bool DoAction_Execute(ArgCommandExecute argCommand)
        {
            return Run(() =>
            {
                // A command with no job file is a status query for the job named by InstanceId,
                // not a run.
                if (string.IsNullOrEmpty(argCommand.JobFile))
                {
                    // a malformed id fails as the service's own parse does; the proxy answers a
                    // failed query JobMissing and the service a job it does not know NotStarted
                    var status = Client.QueryJob(Guid.Parse(argCommand.InstanceId).ToString());
                    if (status.ExecutionStatus == ExecutionStatus.JobMissing || status.ExecutionStatus == ExecutionStatus.NotStarted)
                        throw new InvalidOperationException(UiPath.Service.Properties.Resources.Robot_CantFindJob);
                    DoAction_WriteMessage(JsonParser.SerializeObject(status));
                    return true;
                }

                // A relative job file is resolved against this process's current directory before
                // its path is passed on.
                var workflowFile = new WorkflowFileInfo(Path.GetFullPath(argCommand.JobFile));
                // Empty input sends null arguments; malformed JSON throws here and Run reports it.
                var input = string.IsNullOrEmpty(argCommand.InputArguments) ? null : JsonParser.DeserializeObject<Dictionary<string, object>>(argCommand.InputArguments);

                // The handlers are attached before StartJob, so a job that finishes quickly cannot
                // report completion before anyone listens.
                var completed = new ManualResetEventSlim();
                IDictionary<string, object> output = null;
                Exception error = null;
                Client.OnCompleted += (processName, jobOutput, ex) => { output = jobOutput; error = ex; completed.Set(); };
                Client.OnLog += (sender, log) => DoAction_WriteMessage(log.ShortMessage);

                // The process name is the package id when the file has one, otherwise the bare
                // file name; for example, C:\Work\Main.xaml gives Main.
                var jobId = Client.StartJob(workflowFile, workflowFile.PackageId ?? Path.GetFileNameWithoutExtension(workflowFile.FileName), input);
                Trace.TraceInformation("Started job " + jobId);
                // There is no timeout: if completion never arrives, the command blocks until the
                // process is stopped.
                completed.Wait();
                if (error != null)
                {
                    // a job that ends without a result (killed, or its executor gone) sends none: its state tells
                    var status = Client.QueryJob(jobId.ToString());
                    // A stored result means the job itself failed, so the error's message is
                    // shown. Without one, the execution status and its additional info are shown
                    // instead.
                    DoAction_WriteMessage(status.CompletedResult == null ? $"Job {status.ExecutionStatus}: {status.AdditionalInfo}" : "Job failed: " + error.Message);
                    return false;
                }
                // Output is written as one JSON object, and only when the job returned at least
                // one argument.
                if (output != null && output.Count > 0)
                {
                    DoAction_WriteMessage(JsonParser.SerializeObject(output));
                }
                return true;
            });
        }

        public bool DoAction_Connect(ArgCommandConnect argCommand)
        {
            return Run(() =>
            {
                // Disconnect is handled first, so a command that carries both flags drops the old
                // connection before making the new one.
                if (argCommand.Disconnect)
                {
                    Client.DisconnectFromServer();
                    DoAction_WriteMessage("Disconnected from server");
                }
                if (!argCommand.Connect)
                {
                    return true;
                }

                IConnectionInfo connectionInfo;
                // A connection string takes precedence over a server URL with licence key; with
                // neither, the interactive Settings dialog is used instead.
                if (!string.IsNullOrEmpty(argCommand.ConnectionString))
                    connectionInfo = new ConnectionInfoConnectionString(argCommand.ConnectionString);
                else if (!string.IsNullOrEmpty(argCommand.UiPathServerUrl))
                    connectionInfo = new ConnectionInfoLicenceKey(argCommand.LicenseKey, argCommand.UiPathServerUrl);
                else
                {
                    ShowSettingsDialog();
                    return true;
                }

                Client.ConnectToServer(connectionInfo);
                DoAction_WriteMessage("Connected to server");
                return true;
            });
        }

        /// <summary>
        /// --connect alone opens the Settings dialog. A method of its own, so that the other
        /// commands run where WPF is absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowSettingsDialog()
        {
            // WPF needs an Application object before a window can be shown; the one created here
            // becomes Application.Current.
            if (Application.Current == null)
                new Application();
            SettingsDialog.ShowSingle();
        }

        /// <summary>
        /// Hosts the robot service in this process until Ctrl+C or the process is stopped.
        /// </summary>
        public bool DoAction_Service(ArgCommandService argCommand)
        {
            // This command is not wrapped in Run, so a failure to start propagates to the caller.
            var service = new UiPath.Service.RobotService();
            service.Start();
            DoAction_WriteMessage("UiPath Robot service started on " + ServiceFactory.ServiceUrl + " (Ctrl+C stops it)");
            var stop = new ManualResetEventSlim();
            // Setting Cancel keeps Ctrl+C from ending the process at once, so the wait returns and
            // Stop still runs.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
            stop.Wait();
            service.Stop();
            DoAction_WriteMessage("UiPath Robot service stopped");
            return true;
        }

        public bool DoAction_Restart(ArgCommandRestart argCommand)
        {
            return Run(() =>
            {
                if (!ServiceFactory.IsServiceInstalled)
                {
                    DoAction_WriteMessage($"The {MachineConfiguration.RobotServiceName} Windows service is not installed.");
                    return false;
                }

                // The same timeout bounds each wait. WaitForStatus throws
                // System.ServiceProcess.TimeoutException when it expires, and Run reports that
                // exception.
                var timeout = TimeSpan.FromMilliseconds(MachineConfiguration.DefaultTimeout);
                using (var service = new ServiceController(MachineConfiguration.RobotServiceName))
                {
                    // Stop is called only on a service that is not already stopped, since
                    // ServiceController.Stop throws for a stopped service.
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                DoAction_WriteMessage($"{MachineConfiguration.RobotServiceName} restarted");
                return true;
            });
        }

        public bool DoAction_LowLevelTracing(ArgCommandLowLevelTracing argCommand)
        {
            return Run(() =>
            {
                Client.SetSettingValue(SettingsName.LowLevelTracing, argCommand.EnableLowLevelTracing);
                DoAction_WriteMessage("Low level tracing " + (argCommand.EnableLowLevelTracing ? "enabled" : "disabled"));
                return true;
            });
        }

        public bool DoAction_License(ArgCommandLicense argCommand)
        {
            return Run(() =>
            {
                // Acquire takes precedence when both flags are set. Passing false sends no process
                // id, so the licence is kept after this short-lived process exits.
                if (argCommand.AcquireLicense)
                {
                    Client.AcquireServerLicense(false);
                    DoAction_WriteMessage("Robot license acquired");
                }
                else if (argCommand.ReleaseLicense)
                {
                    Client.ReleaseServerLicense();
                    DoAction_WriteMessage("Robot license released");
                }
                return true;
            });
        }

        /// <summary>
        /// A failure, such as a robot service that cannot be reached, is written as the error; a
        /// fault the service answered is written as its own message.
        /// </summary>
        private bool Run(Func<bool> action)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                // retries end in an AggregateException of every try: the last one tells
                var error = (ex is AggregateException retries ? retries.Flatten().InnerExceptions.Last() : ex).GetBaseException();
                // Socket and communication errors mean the service could not be reached, so its
                // URL is shown. FaultException derives from CommunicationException but is an
                // answer from the service, so it is excluded here.
                DoAction_WriteMessage(error is SocketException || error is CommunicationException && !(error is FaultException)
                    ? $"Error: cannot reach the UiPath Robot service at {ServiceFactory.ServiceUrl} ({error.Message})"
                    : "Error: " + error.Message);
                return false;
            }
        }
    }
}
