/*
 * Client side of the robot service's remote contract: it builds a channel from a service endpoint,
 * sends job requests as JSON and rebuilds the channel when it faults or stops answering. Channel
 * and channelFactory are shared with subclasses, and ChannelLock guards each swap of Channel.
 * Channel_Faulted, CheckAvailability and IsAlive all recreate the channel through the overridable
 * CreateInnerChannel, so a subclass that changes the channel kind keeps the same recovery path.
 * TrackReceived and JobCompleted are raised only through the protected Raise methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using UiPath.Shared;
using UiPath.WCFWrapper;

namespace UiPath.Models
{
    public class UiPathProxy
    {
        /// <summary>
        /// Null until a channel is created, and Initialize only traces failures, so members must
        /// cope with it being null.
        /// </summary>
        protected IUiPathRemoteContract Channel;
        protected ChannelFactory channelFactory;
        private string UiRobotAppPath;

        private ChannelFactory<IUiPathRemoteContract> ChannelFactory => channelFactory as ChannelFactory<IUiPathRemoteContract>;

        protected string EndpointName;

        /// <summary>
        /// Monitor locks are reentrant, so Channel_Faulted can hold this lock while calling Abort
        /// and CreateInnerChannel, which take it again on the same thread.
        /// </summary>
        protected object ChannelLock = new object();
        /// <summary>
        /// Starts signalled; it is reset while a faulted channel is being replaced and set again in
        /// Channel_Faulted's finally block.
        /// </summary>
        private ManualResetEvent ProxyRecreationLock = new ManualResetEvent(true);

        /// <summary>
        /// The handler's bool is what RaiseTrackReceivedEvent returns; with several handlers only
        /// the last one's result counts, and with none the result is false.
        /// </summary>
        public delegate bool TrackEventHandler(TrackRecord trackingRecord);
        public event TrackEventHandler TrackReceived;
        public event EventHandler<InvokeCompletedArgs> JobCompleted;

        internal UiPathProxy(string endpointName)
        {
            EndpointName = endpointName;
            Initialize();
        }

        internal UiPathProxy()
        {
            UiRobotAppPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "UiRobot.exe");
            Initialize();
        }

        ~UiPathProxy()
        {
            Abort();
        }

        /// <summary>
        /// Uses the named endpoint or the StandardClient default, local or not as asked. Any error
        /// is only traced, leaving the proxy without a fresh channel.
        /// </summary>
        protected virtual void Initialize(bool localEndpoint = false)
        {
            try
            {
                var serviceEdpoint =
                ServiceFactory.Instance.RetrieveServiceEndpoint(localEndpoint, typeof(IUiPathRemoteContract), EndpointName ?? "StandardClient", "UiPath.Broker.UiPathRemote");
                channelFactory = new ChannelFactory<IUiPathRemoteContract>(serviceEdpoint);

                channelFactory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;

                CreateInnerChannel();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        protected virtual void CreateInnerChannel(bool recreateCallback = false)
        {
            lock (ChannelLock)
            {
                if (recreateCallback)
                    Channel = ChannelFactory.CreateChannel();
                else
                    Channel = ChannelFactory.CreateChannel();
                (Channel as ICommunicationObject).Faulted += Channel_Faulted;
            }
        }

        /// <summary>
        /// Runs when the current channel faults: the old one is aborted and a replacement is
        /// created with a new callback context, all under ChannelLock.
        /// </summary>
        protected void Channel_Faulted(object sender, EventArgs e)
        {
            lock (ChannelLock)
            {
                try
                {
                    ProxyRecreationLock.Reset();
                    // Dispose the Previous channel 
                    Abort();
                    CreateInnerChannel(true);
                }
                finally
                {
                    ProxyRecreationLock.Set();
                }
            }
        }

        protected void Abort()
        {
            if (ChannelLock == null) return;
            lock (ChannelLock)
            {
                try
                {
                    // Unhooking Faulted first keeps this channel from starting another recreation.
                    // Any failure, including a channel that is not an ICommunicationObject, is
                    // swallowed.
                    ICommunicationObject communicationObject = (ICommunicationObject)Channel;
                    if (communicationObject == null) return;
                    communicationObject.Faulted -= Channel_Faulted;
                    communicationObject.Abort();
                }
                catch { }
            }
        }

        public virtual Guid StartJob(JobModel job)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            CheckAvailability();
            // The service answers with the new job's id as text; an answer that is not a GUID
            // makes Guid.Parse throw a FormatException.
            return Guid.Parse(Channel.StartJob(JsonParser.SerializeObjectToStream(job)));
        }

        protected bool RaiseTrackReceivedEvent(TrackRecord record)
        {
            return TrackReceived?.Invoke(record) ?? false;
        }

        protected void RaiseJobCompletedEvent(InvokeCompletedArgs args)
        {
            JobCompleted?.Invoke(this, args);
        }

        public void CancelJob(string jobId)
        {
            Channel?.CancelJob(jobId);
        }

        public List<JobModel> ListJobs()
        {
            CheckAvailability();
            if (Channel != null)
            {
                var jobs = Channel.ListJobs();
                // Returns null when there is no channel or the service sends no list.
                return jobs == null ? null : JsonParser.SimpleDeserializeObject<List<JobModel>>(jobs);
            }
            return null;
        }

        public void RemoveJob(string jobId)
        {
            Channel?.RemoveJob(jobId);
        }

        public void CheckAvailability()
        {
            // Create a new Proxy if the old one was aborted - mainly needed by Studio at the moment
            // On Mono creating a duplex channel connects (so it fails with no service; IsAlive below
            // then reports it) and a created channel opens on its first call: it is kept, since a
            // second connection would wait behind its silent first one at the service.
            var state = (Channel as ICommunicationObject)?.State;
            // A null channel gives a null state, which fails both checks, so a missing channel is
            // created here too.
            if (state != CommunicationState.Opened && state != CommunicationState.Created)
            {
                try
                {
                    CreateInnerChannel(true);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }

            // Local channel is not strictly needed, still better log an informative message than a weird one if it fails
            // But most importantly, find the global channel if the local one fails
            if (!IsAlive(false))
            {
                // InstallService is by definition more reliable (CurrentUserModel is faster)
                // better to start the service first then use the DefaultEndpoint, but that would add a dependence to CurrentUserModel
                if (ServiceFactory.IsServiceInstalled)
                {
                    // The installed service is reached through the non-local endpoint; if it still
                    // does not answer, the caller gets an exception.
                    Initialize(false);
                    if(!IsAlive(false))
                        throw new Exception("Could not connect to UiPath Robot Service. Make sure the service is started!");
                }
                else
                {
                    // Without an installed service the local endpoint is tried, the service is
                    // started if it is silent, and IsAlive is retried in its throwing form so each
                    // failure reaches Retry.Do.
                    Initialize(true);
                    // Service not available (local, not installed)
                    if (!IsAlive(false))
                    {
                        // Try to start the service
                        ServiceFactory.Instance.StartService();
                        // Test connection
                        Retry.Do(() => IsAlive(), 1000, 10);
                    }
                }
            }
        }

        public JobStatus QueryJob(string jobId)
        {
            try
            {
                // Any failure, including a null channel or unreadable JSON, is traced and yields
                // an empty status with default ExecutionStatus and null result.
                return JsonParser.DeserializeObject<JobStatus>(Channel.QueryJob(jobId));
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return new JobStatus()
                {
                    CompletedResult = null,
                };
            }
        }

        /// <summary>
        /// Asks the channel once; if that throws, rebuilds it and asks once more. A second failure
        /// is rethrown when retrying is true and gives false otherwise; a false answer from the
        /// service is returned as is.
        /// </summary>
        public bool IsAlive(bool retrying = true)
        {
            try
            {
                return Channel.IsAlive();
            }
            catch (Exception)
            {
                try
                {
                    CreateInnerChannel(true);
                    return Channel.IsAlive();
                }
                catch
                {
                    if (retrying)
                        throw;
                }
            }
            return false;
        }
    }
}
