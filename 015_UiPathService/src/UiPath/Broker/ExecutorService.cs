/*
 * Receives calls from job executors over WCF and turns each one into a message for the shared
 * dispatcher: completion results, tracking records, availability announcements, log lines and
 * file-open requests. Most operations deserialize a JSON payload and build a message that also
 * carries the caller's Windows identity through CreateClientMessage. They then dispatch it and
 * block on Wait until the handlers fill in a response, which is returned or serialized back.
 * Errors are mostly traced and turned into a neutral result (nothing, false or null), so the
 * executor rarely sees a fault; OpenFile is the exception. IsAlive always answers true as a
 * liveness check.
 */
using UiPath.Core;
using UiPath.Models;
using UiPath.Models.Service;
using UiPath.Service.Core;
using static UiPath.Service.Messages.Executor;
using UiPath.Shared;
using System;
using System.Activities;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceModel;

namespace UiPath.Broker
{
    /// <summary>
    /// With a single instance and Multiple concurrency, one object serves all executor calls in
    /// parallel. The only field is the readonly dispatcher, so no per-call state is kept on the
    /// instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class ExecutorService : IExecutorContract
    {
        private readonly IMessageDispatcher _dispatcher;

        public ExecutorService(IMessageDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public void JobCompleted(string serializedInvokeCompleted)
        {
            try
            {
                var args = JsonParser.SimpleDeserializeObject<InvokeCompletedArgs>(serializedInvokeCompleted);
                var execStatus = ExecutionStatus.Stopped;
                string remark = null;
                // States not listed here, for example Executing, keep the defaults: status Stopped
                // with a null remark.
                switch (args.State)
                {
                    case ActivityInstanceState.Closed:
                        execStatus = ExecutionStatus.Stopped;
                        remark = "Job completed";
                        break;
                    case ActivityInstanceState.Faulted:
                        execStatus = ExecutionStatus.Faulted;
                        remark = args.Error != null ? "Execution error : " + args.Error.ToString() : "Execution error, no exception specified";
                        break;
                    case ActivityInstanceState.Canceled:
                        execStatus = ExecutionStatus.Killed;
                        remark = "Job canceled";
                        break;
                }

                // The raw JSON string is passed along with the parsed token and status, so the
                // handler gets the full completion record as well as the mapped status.
                var msg = CreateClientMessage(
                    (p, i) => new JobCompletedMsg(p, i),
                    new JobCompletedMsgParams(args.Token, execStatus, serializedInvokeCompleted, remark));
                // Wait blocks until the handlers finish, so their failures surface in this method.
                // They are only traced; the executor receives no error for a failed completion.
                _dispatcher.DispatchMessage(msg).Wait();
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception in ExecutorService::JobCompleted - " + e.ToString());
            }
        }

        public bool TrackReceived(string serializedTrackingRecord)
        {
            try
            {
                var trackRec = JsonParser.SimpleDeserializeObject<TrackRecord>(serializedTrackingRecord);

                var msg = CreateClientMessage(
                    (p, i) => new TrackReceivedMsg(p, i),
                    new TrackReceivedMsgParams(trackRec.TrackingInstaceId, trackRec, serializedTrackingRecord));
                _dispatcher.DispatchMessage(msg).Wait();
                // The result is whatever the handler set on the message. Any failure, including a
                // record that does not deserialize, yields false instead.
                return msg.Response;
            }
            catch (Exception e)
            {
                if (e is OutOfMemoryException)
                {
                    // Dividing private memory by 1048576 reports it in MiB. The ?. on the length
                    // keeps a null record from throwing again inside this handler.
                    Trace.TraceError($"OutOfMemoryException in ExecutorService::TrackReceived - StringSize: {serializedTrackingRecord?.Length} - PrivateMemory: {Process.GetCurrentProcess().PrivateMemorySize64 / 1048576}");
                    Trace.TraceError("OutOfMemoryException in ExecutorService::TrackReceived: SerializedTrackingRecord: '" + serializedTrackingRecord + "'");
                }

                Trace.TraceError("Exception in ExecutorService::TrackReceived: " + e.ToString());
                return false;
            }
        }

        public string Available(Guid jobId, int processId, int windowsSessionId)
        {
            // An empty job id is answered with null before anything is dispatched.
            if (jobId == Guid.Empty)
            {
                return null;
            }

            try
            {
                // The callback channel can only be read from the current operation context, so it
                // is captured here on the call thread and carried in the message. This lets the
                // handler call the executor back later.
                var channelCallback = OperationContext.Current.GetCallbackChannel<IExecutorContractCallback>();
                var msg = CreateClientMessage(
                    (p, i) => new AvailableMsg(p, i, channelCallback),
                    new AvailableMsgParams(processId, jobId));
                _dispatcher.DispatchMessage(msg).Wait();
                return JsonParser.SerializeObject(msg.Response);
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception in ExecutorService::Available - " + e.ToString());
                return null;
            }
        }

        public bool IsAlive()
        {
            return true;
        }

        public void OnLogMessage(Guid executorId, string message)
        {
            try
            {
                var msg = new ExecutorLogMsg(executorId, message);
                // Unlike the other operations, the returned task is not awaited, so the call
                // returns at once. Only an exception thrown synchronously by DispatchMessage
                // reaches this catch.
                _dispatcher.DispatchMessage(msg);
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception in ExecutorService::OnLogMessage - " + e.ToString());
            }
        }

        /// <summary>
        /// Reads the caller's Windows identity from the current WCF context, so it must run on the
        /// call thread; a binding without security (net.tcp on Mono, whose context then throws) gives
        /// no identity.
        /// </summary>
        private TMessage CreateClientMessage<TMessage, TValue>(Func<TValue, WindowsIdentity, TMessage> ctor, TValue val)
        {
            try
            {
                WindowsIdentity wi = null;
                try { wi = OperationContext.Current.ServiceSecurityContext?.WindowsIdentity; } catch (NullReferenceException) { }
                return ctor(val, wi);
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception in ExecutorService::CreateClientMessage - " + e.ToString());
                throw;
            }
        }

        public System.IntPtr OpenFile(Guid jobId, string fullPath)
        {
            try
            {
                var msg = new OpenFileMessage(jobId, fullPath);
                _dispatcher.DispatchMessage(msg).Wait();
                return msg.FileHandle;
            }
            catch (Exception ex)
            {
                UiPath.Core.Utils.Trace(ex);
                // Unlike the other executor operations, an error here goes back to the caller as a
                // FaultException holding the full exception text.
                throw new FaultException(ex.ToString());
            }
        }
    }
}
