/*
 * Exposes job control to client processes over WCF: starting, querying, cancelling, resuming and
 * listing jobs, connecting to or disconnecting from a server, reading service state and settings,
 * listing and installing packages, and acquiring or releasing a server license. Most operations
 * build a message carrying the caller's Windows identity (null when it can't be read) and dispatch
 * it on the shared dispatcher. They block with Wait until the handlers fill in Response, then
 * return it as JSON or as a plain value. Failures reach the client as a FaultException whose
 * reason is the innermost exception message. RemoteCallbackImpl wraps the client's duplex callback
 * channel so job completions, logs, tracking records and package updates can be pushed back.
 */
using UiPath.Configuration;
using UiPath.Models;
using UiPath.Models.Service.Impl;
using UiPath.Service.Core;
using UiPath.Service.Messages;
using static UiPath.Service.Messages.Execution;
using static UiPath.Service.Messages.Remote;
using UiPath.Service.Utils;
using UiPath.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceModel;
using UiPath.Models.Service;

namespace UiPath.Broker
{
    /// <summary>
    /// One instance serves all clients concurrently. Its only state is the two readonly
    /// dependencies set in the constructor.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class UiPathRemote : IUiPathRemoteDuplexContract, IUiPathRemoteContract
    {
        private readonly IMessageDispatcher _dispatcher;
        private readonly IProjectInstaller _projectInstaller;

        public UiPathRemote(IMessageDispatcher dispatcher, IProjectInstaller projectInstaller)
        {
            _dispatcher = dispatcher;
            _projectInstaller = projectInstaller;
        }

        public string StartJob(Stream jobInfo)
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: StartJob received");

                // The whole stream is read as one JSON document describing the job.
                var reader = new StreamReader(jobInfo);
                var jobInfoStr = reader.ReadToEnd();
                var jobModel = JsonParser.SimpleDeserializeObject<JobModel>(jobInfoStr);

                // SafeInvoke yields null when the current context has no duplex callback channel.
                // RemoteCallbackImpl guards every call with ?., so a null channel just means the
                // client gets no notifications.
                var rc = new RemoteCallbackImpl(SafeInvoke(() => OperationContext.Current.GetCallbackChannel<IUiPathRemoteDuplexCallback>()));
                // A child workflow is labelled with its parent's id, which tells it apart from a
                // job started by an ordinary client.
                if (jobModel.IsChildWorkflow)
                {
                    rc.ClientFriendlyName = $"Executor {jobModel.ParentId}";
                }
                else
                {
                    rc.ClientFriendlyName = "UiPathRemote client";
                }

                var msg = new PrepareJobForExecutionMsg(jobModel);
                msg.AddCallback(rc);
                // Starting is done in two phases. The prepare message goes out first with this
                // client's callback attached.
                _dispatcher.DispatchMessage(msg).Wait();

                var startJobMsg = CreateClientMessage<StartJobMsg, JobModel>((p, i) => new StartJobMsg(p, i), jobModel);
                // The Callbacks list, as the prepare handlers left it, is copied onto the start
                // message, so any callbacks registered during preparation follow the job into
                // execution.
                startJobMsg.Callbacks = msg.Callbacks;

                _dispatcher.DispatchMessage(startJobMsg).Wait();
                var jobId = startJobMsg.Response;
                return jobId.ToString();
            }
            catch (Exception e)
            {
                // Every job operation converts a failure into a FaultException with the innermost
                // message; ParseException also traces the full exception.
                throw new FaultException(new FaultReason(ParseException(e, nameof(StartJob))));
            }
        }

        public string QueryJob(string jobId)
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: QueryJob");

                // A malformed id makes Guid.Parse throw FormatException. That falls into the catch
                // and reaches the client as a fault carrying the parse error message.
                var msg = CreateClientMessage<QueryJobMsg, Guid>((p, i) => new QueryJobMsg(p, i), Guid.Parse(jobId));
                _dispatcher.DispatchMessage(msg).Wait();
                return JsonParser.SerializeObject(msg.Response);
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(QueryJob))));
            }
        }

        public void CancelJob(string jobId)
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: CancelJob");

                var msg = CreateClientMessage<CancelJobMsg, Guid>((p, i) => new CancelJobMsg(p, i), Guid.Parse(jobId));
                _dispatcher.DispatchMessage(msg).Wait();
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(CancelJob))));
            }
        }

        public bool IsAlive()
        {
            return true;
        }

        public void ResumeJob(string jobId)
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: ResumeJob");

                var msg = CreateClientMessage<ResumeJobMsg, Guid>((p, i) => new ResumeJobMsg(p, i), Guid.Parse(jobId));
                _dispatcher.DispatchMessage(msg).Wait();
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(ResumeJob))));
            }
        }

        public string ListJobs()
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: ListJobs");

                var msg = CreateClientMessage((p) => new ListJobsMsg(p));
                _dispatcher.DispatchMessage(msg).Wait();
                return JsonParser.SerializeObject(msg.Response);
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(ListJobs))));
            }
        }

        public void RemoveJob(string jobId)
        {
            Trace.TraceWarning("UiPathRemote: RemoveJob - unused function call!");
        }

        public bool CanConnectToServer()
        {
            // Windows services run in session 0, so only a process in that session reports true; a
            // process in an interactive session reports false.
            return Process.GetCurrentProcess().SessionId == 0;
        }
        public void ConnectToServer(string jsonConnectionInfo)
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: ConnectToServer received");

                var info = ConnectionInfo.FromJsonValue(jsonConnectionInfo);

                var msg = CreateClientMessage((p, i) => new ConnectToServerMsg(p, i), info);

                _dispatcher.DispatchMessage(msg).Wait();
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(ConnectToServer))));
            }
        }

        public void DisconnectFromServer()
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: DisconnectFromServer received");

                var msg = CreateClientMessage((p) => new DisconnectFromServerMsg(p));

                _dispatcher.DispatchMessage(msg).Wait();
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(DisconnectFromServer))));
            }
        }
        public string GetServiceState()
        {
            try
            {
                var msg = CreateClientMessage((p) => new GetServiceStateMsg(p));
                _dispatcher.DispatchMessage(msg).Wait();

                return JsonParser.SerializeObject(msg.Response);
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(GetServiceState))));
            }
        }

        public string GetAssociatedProcesses()
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: GetAssociatedProcesses");

                IEnumerable<PublishedProcess> processes;

                var remoteProcMsg = CreateClientMessage((p) => new GetRemoteProcessesMsg(p));
                _dispatcher.DispatchMessage(remoteProcMsg).Wait();

                // The remote list is preferred. The local list is used only when the remote
                // response is null, so an empty but non-null remote list does not fall back.
                if (remoteProcMsg.Response != null)
                {
                    processes = remoteProcMsg.Response;
                }
                else
                {
                    var localProcMsg = CreateClientMessage((p) => new GetLocalProcessesMsg(p));
                    _dispatcher.DispatchMessage(localProcMsg).Wait();

                    // If the local response is null too, the thrown exception reaches the client
                    // as the fault reason "No processes found".
                    processes = localProcMsg.Response ?? throw new Exception("No processes found");

                }
                foreach (var proc in processes)
                {
                    // Each process object is updated in place by asking the installer about its
                    // package id and version. This happens before serialization, so the returned
                    // JSON includes the flag.
                    proc.IsInstalled = _projectInstaller.IsInstalled(new InstallProjectCommand(proc.PackageId, proc.PackageVersion));
                }

                return JsonParser.SerializeObject(processes);
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(GetAssociatedProcesses))));
            }
        }

        public void InstallPackage(string packageId, string packageVersion)
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: InstallPackage {packageId}, {packageVersion}");

                var fileInfo = new WorkflowFileInfo(packageId, packageVersion, null);

                var msg = CreateClientMessage((p, i) => new InstallPackageMsg(p, i), fileInfo);
                // The callback is attached after the message is created so handlers can notify
                // this client. It is null when no duplex channel is available.
                msg.Callback = new RemoteCallbackImpl(SafeInvoke(() => OperationContext.Current.GetCallbackChannel<IUiPathRemoteDuplexCallback>()));

                _dispatcher.DispatchMessage(msg).Wait();
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(InstallPackage))));
            }
        }

        public object GetSettingValue(SettingsName settingName)
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: GetSettingValue");
                // The setting name is captured by the lambda, since this overload only supplies
                // the identity.
                var msg = CreateClientMessage((i) => new GetSettingValueMsg(settingName, i));
                _dispatcher.DispatchMessage(msg).Wait();
                return msg.Response;
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(GetSettingValue))));
            }
        }

        public void SetSettingValue(SettingsName settingName, object settingValue)
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: SetSettingValue");
                var msg = CreateClientMessage((i) => new SetSettingValueMsg(new KeyValuePair<SettingsName, object>(settingName, settingValue), i));
                _dispatcher.DispatchMessage(msg).Wait();
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(ParseException(e, nameof(SetSettingValue))));
            }
        }

        public void AcquireServerLicense(int autoReleaseProcessId)
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: AcquireServerLicense");
                var msg = CreateClientMessage((i) => new AcquireServerLicenseMsg(autoReleaseProcessId, i));
                _dispatcher.DispatchMessage(msg).Wait();
            }
            catch (Exception e)
            {
                // The license operations return the innermost message without the tracing that
                // ParseException performs.
                throw new FaultException(new FaultReason(GetInnerExceptionMessage(e)));
            }
        }

        public void ReleaseServerLicense()
        {
            try
            {
                Trace.WriteLine($"UiPathRemote: ReleaseServerLicense");
                var msg = CreateClientMessage((i) => new ReleaseServerLicenseMsg(i));
                _dispatcher.DispatchMessage(msg).Wait();
            }
            catch (Exception e)
            {
                throw new FaultException(new FaultReason(GetInnerExceptionMessage(e)));
            }
        }

        private TMessage CreateClientMessage<TMessage, TValue>(Func<TValue, WindowsIdentity, TMessage> ctor, TValue val)
        {
            try
            {
                // SafeInvoke swallows any exception, including a missing context or security
                // context, and leaves the identity null. Only a failure in the message constructor
                // is traced and rethrown.
                var wi = SafeInvoke(() => OperationContext.Current.ServiceSecurityContext.WindowsIdentity);
                return ctor(val, wi);
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception in UiPathRemote::CreateClientMessage - " + e.Message);
                throw;
            }
        }

        private TMessage CreateClientMessage<TMessage>(Func<WindowsIdentity, TMessage> ctor)
        {
            try
            {
                var wi = SafeInvoke(() => OperationContext.Current.ServiceSecurityContext.WindowsIdentity);
                return ctor(wi);
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception in UiPathRemote::CreateClientMessage - " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns defVal, which defaults to null for reference types, whenever func throws any
        /// exception.
        /// </summary>
        private TReturn SafeInvoke<TReturn>(Func<TReturn> func, TReturn defVal = default)
        {
            try
            {
                return func();
            }
            catch (Exception)
            {
                return defVal;
            }
        }

        /// <summary>
        /// Walks down to the innermost exception. For example, Wait wraps a handler error in an
        /// AggregateException; for AggregateException → InvalidOperationException("Job not found")
        /// the loop stops at the inner one and returns "Job not found".
        /// </summary>
        private string GetInnerExceptionMessage(Exception ex)
        {
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            return ex.Message;
        }

        private string ParseException(Exception ex, string methodName)
        {
            // The full text, with source and stack trace, goes only to the trace; the caller
            // receives just the innermost message.
            Trace.TraceError(methodName + " : " + ex.Source + ", \n " + ex.ToString());
            return GetInnerExceptionMessage(ex);
        }
    }

    /// <summary>
    /// Adapts the client's duplex callback channel to IRemoteCallback so it can be attached to
    /// messages. Every method tolerates a null channel.
    /// </summary>
    internal class RemoteCallbackImpl : IRemoteCallback
    {
        private IUiPathRemoteDuplexCallback _remoteCallback;

        public RemoteCallbackImpl(IUiPathRemoteDuplexCallback cb)
        {
            _remoteCallback = cb;
            ClientFriendlyName = String.Empty;
        }

        public string ClientFriendlyName { get; set; }

        public void OnJobStatusUpdate(Guid jobKey, Guid releaseKey, bool topLevel, JobStatus jobStatus)
        {
            // Only final execution states are forwarded, with their completed result. Intermediate
            // updates, and the job and release keys, are dropped.
            if (jobStatus.ExecutionStatus.IsFinalState())
            {
                _remoteCallback?.OnJobCompleted(jobStatus.CompletedResult);
            }
        }

        public void OnLog(Guid jobKey, Guid robotKey, string logMessage)
        {
            _remoteCallback?.OnLog(logMessage);
        }

        public void OnPackagesUpdated()
        {
            _remoteCallback?.OnPackagesUpdated();
        }

        public bool OnTrackReceived(Guid jobKey, string trackRecord)
        {
            // Returns false when there is no channel to ask.
            return _remoteCallback?.OnTrackReceived(trackRecord) ?? false;
        }
    }
}
