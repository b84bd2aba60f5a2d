/*
 * Two-way client for the robot service: it sends calls over a duplex channel and receives the
 * service's callbacks on the same object. Tracking records and job completion arrive as JSON text,
 * are deserialized, and go out through the base proxy's TrackReceived and JobCompleted; log lines
 * and package updates are raised on background tasks. StartJob starts a keep-alive timer that
 * pings the channel until OnJobCompleted stops it. Most calls first run CheckAvailability so a
 * dropped channel is rebuilt before use.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Timers;
using System.Activities;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using UiPath.Shared;
using UiPath.WCFWrapper;

namespace UiPath.Models
{
    /// <summary>
    /// Callbacks may run concurrently and off any synchronization context, so event handlers can be
    /// called on several threads at once.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class UiPathDuplexProxy : UiPathProxy, IUiPathRemoteDuplexCallback
    {
        /// <summary>
        /// The interval is in milliseconds. Field initializers run before the base constructor
        /// calls Initialize, so this timer already exists when the override subscribes to it.
        /// </summary>
        private Timer KeepAlive = new Timer(WCFAliveTimeout);
        private const int WCFAliveTimeout = 60000;

        private DuplexChannelFactory<IUiPathRemoteDuplexContract> DuplexChannelFactory => channelFactory as DuplexChannelFactory<IUiPathRemoteDuplexContract>;

        public event EventHandler<LogEventArgs> LogReceived;
        public event EventHandler PackagesUpdated;

        public bool SimpleDeserialization {get; set;}

        internal UiPathDuplexProxy(string endpointName) : base(endpointName)
        {
        }

        internal UiPathDuplexProxy()
        {

        }

        ~UiPathDuplexProxy()
        {
            Abort();
        }

        /// <summary>
        /// Builds a duplex factory whose InstanceContext wraps this object, so service callbacks
        /// land on this proxy. Unlike the base version, a failure to find the endpoint is not
        /// caught here; only channel creation is.
        /// </summary>
        protected override void Initialize(bool localEndpoint = false)
        {
            var serviceEdpoint =
                ServiceFactory.Instance.RetrieveServiceEndpoint(localEndpoint, typeof(IUiPathRemoteDuplexContract), EndpointName ?? "DefaultDuplexEndpoint", "UiPath.Broker.UiPathRemote");
            channelFactory = new DuplexChannelFactory<IUiPathRemoteDuplexContract>(new InstanceContext(this), serviceEdpoint.Binding, serviceEdpoint.Address);
            channelFactory.Endpoint.Name = serviceEdpoint.Name;

            channelFactory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;

            // Mono's duplex channel connects when it is created; with no service the proxy is
            // left without a channel, as the base proxy's Initialize does.
            try
            {
                CreateInnerChannel(false);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            KeepAlive.Elapsed += KeepAlive_Elapsed;
        }

        /// <summary>
        /// Pings the channel on each tick; a missing channel or failed ping is ignored here, and a
        /// faulted channel is left to the Faulted handler.
        /// </summary>
        private void KeepAlive_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                Channel?.IsAlive();
            }
            catch { }
        }

        protected override void CreateInnerChannel(bool recreateCallback = false)
        {
            lock (ChannelLock)
            {
                // A recreated channel gets a fresh InstanceContext around this object; otherwise
                // the factory's context from Initialize is used. Either way the new channel's
                // Faulted event is hooked to the base recreation handler.
                if (recreateCallback)
                    Channel = DuplexChannelFactory.CreateChannel(new InstanceContext(this));
                else
                    Channel = DuplexChannelFactory.CreateChannel();

                (Channel as ICommunicationObject).Faulted += Channel_Faulted;
            }
        }

        /// <summary>
        /// Returns what the TrackReceived handlers return (false with none); malformed JSON or a
        /// throwing handler is logged and also yields false.
        /// </summary>
        public bool OnTrackReceived(string serializedTrackingRecord)
        {
            try
            {
                TrackRecord record = JsonParser.DeserializeObject<TrackRecord>(serializedTrackingRecord);
                return RaiseTrackReceivedEvent(record);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            return false;
        }

        public void OnJobCompleted(string invokeCompletedInfo)
        {
            KeepAlive.Stop();
            KeepAlive.Enabled = false;

            // Deserialization and the JobCompleted handlers run on a background task, so the
            // service callback returns at once.
            Task.Factory.StartNew(() =>
            {
                InvokeCompletedArgs completeInfo = null;
                if (SimpleDeserialization)
                    completeInfo = JsonParser.SimpleDeserializeObject<InvokeCompletedArgs>(invokeCompletedInfo);
                else
                    completeInfo = JsonParser.DeserializeObject<InvokeCompletedArgs>(invokeCompletedInfo);
                RaiseJobCompletedEvent(completeInfo);
            }).ContinueWith(t =>
            {
                // If deserializing or a handler failed, handlers are raised again with only Error
                // set, so a handler that throws sees a second call.
                if (t.IsFaulted)
                {
                    RaiseJobCompletedEvent(new InvokeCompletedArgs()
                    {
                        Error = t.Exception.InnerException
                    });
                }
            });
        }

        public override Guid StartJob(JobModel job)
        {
            var id = base.StartJob(job);
            // Pings start only after the base call returned a job id; a failed start leaves the
            // timer stopped.
            KeepAlive.Start();
            return id;
        }

        public void ResumeJob(string jobId)
        {
            (Channel as IUiPathRemoteDuplexContract)?.ResumeJob(jobId);
        }

        public void InstallPackage(string packageId, string packageVersion)
        {
            CheckAvailability();
            (Channel as IUiPathRemoteDuplexContract).InstallPackage(packageId, packageVersion);
        }

        /// <summary>
        /// Any failure, including an unreachable service, is logged as a warning and yields an
        /// empty string rather than an exception.
        /// </summary>
        public string GetAssociatedProcesses()
        {
            try
            {
                // Data is being serialized WCF, no need to use the JsonParser
                CheckAvailability();
                return (Channel as IUiPathRemoteDuplexContract).GetAssociatedProcesses();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.ToString());
            }

            return string.Empty;
        }

        public bool CanConnectToServer()
        {
            return (Channel as IUiPathRemoteDuplexContract).CanConnectToServer();
        }
        /// <summary>
        /// CheckAvailability may rebuild the channel; if the non-throwing IsAlive still fails, the
        /// call stops with an exception before sending the connection JSON.
        /// </summary>
        public void ConnectToServer(string jsonConnectionInfo)
        {
            CheckAvailability();
            if (!IsAlive(false))
                throw new Exception("UiPath Robot Service must be started to connect to Orchestrator");
            (Channel as IUiPathRemoteDuplexContract).ConnectToServer(jsonConnectionInfo);
        }

        public void DisconnectFromServer()
        {
            CheckAvailability();
            if (!IsAlive(false))
                throw new Exception("UiPath Robot Service must be started to disconnect from Orchestrator");

            (Channel as IUiPathRemoteDuplexContract).DisconnectFromServer();
        }

        public string GetServiceState()
        {
            CheckAvailability();
            if (!IsAlive(false))
                throw new Exception("UiPath Robot Service must be started");

            // Data is being serialized WCF, no need to use the JsonParser
            return (Channel as IUiPathRemoteDuplexContract).GetServiceState();
        }

        public object GetSettingValue(SettingsName settingName)
        {
            CheckAvailability();
            return (Channel as IUiPathRemoteDuplexContract).GetSettingValue(settingName);
        }

        public void SetSettingValue(SettingsName settingName, object settingValue)
        {
            CheckAvailability();
            (Channel as IUiPathRemoteDuplexContract).SetSettingValue(settingName, settingValue);
        }

        public void AcquireServerLicense(int autoReleaseProcessId)
        {
            CheckAvailability();
            (Channel as IUiPathRemoteDuplexContract).AcquireServerLicense(autoReleaseProcessId);
        }
        public void ReleaseServerLicense()
        {
            CheckAvailability();
            (Channel as IUiPathRemoteDuplexContract).ReleaseServerLicense();
        }

        /// <summary>
        /// Handlers run on a background task whose failures are handed to IgnoreExceptions, so the
        /// callback does not wait for them.
        /// </summary>
        public void OnLog(string logMessage)
        {
            if (LogReceived != null)
                Task.Factory.StartNew(() => LogReceived.Invoke(this, new LogEventArgs(logMessage))).IgnoreExceptions();
        }

        public void OnPackagesUpdated()
        {
            if (PackagesUpdated != null)
                Task.Factory.StartNew(() => PackagesUpdated.Invoke(this, null)).IgnoreExceptions();
        }
    }
}
