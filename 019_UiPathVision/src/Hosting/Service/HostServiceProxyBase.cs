/*
 * Builds an unsecured NetTcp channel factory for EndpointName during construction and opens a
 * first channel at once. ChannelLock serializes creating, replacing and aborting the channel.
 * Release aborts the channel and then nulls the lock. Every method that takes the lock returns
 * early when it is null, so a fault that arrives after release creates no new channel.
 */
using System;
using System.Threading;
using System.ServiceModel;

namespace UiPath.Vision.Hosting.Service
{
    /// <summary>
    /// Owns a WCF TCP channel and replaces it with a new one whenever it faults.
    /// </summary>
    internal abstract class HostServiceProxyBase<T> : IDisposable
    {
        protected T Channel;
        protected ChannelFactory<T> ChannelFactory;
        protected object ChannelLock = new object();
        protected string EndpointName;
        private ManualResetEvent _proxyCreateLock = new ManualResetEvent(true);

        internal HostServiceProxyBase(string endpointName)
        {
            EndpointName = endpointName;
            Initialize();
        }

        protected void Initialize()
        {
            // Timeouts come from ServiceConfig.CommunicationTimeout, and message size and reader
            // quotas are set to their maximum, so large payloads such as ImageData byte arrays fit
            // in one message.
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                ReceiveTimeout = ServiceConfig.CommunicationTimeout,
                SendTimeout = ServiceConfig.CommunicationTimeout,
                MaxBufferSize = Int32.MaxValue,
                MaxReceivedMessageSize = Int32.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max
            };

            var address = new EndpointAddress(EndpointName);

            ChannelFactory = new ChannelFactory<T>(binding, address);

            CreateInnerChannel();
        }

        protected void Release()
        {
            Abort();
            
            // Nulling the lock is what makes later CreateInnerChannel, Channel_Faulted and Abort
            // calls return early. Abort has to run before this line, while the lock still exists.
            ChannelLock = null;

            if (_proxyCreateLock != null)
            {
                _proxyCreateLock.Dispose();
                _proxyCreateLock = null;
            }

            if (ChannelFactory != null)
            {
                ChannelFactory.Close();
                ChannelFactory = null;
            }
        }

        protected void CreateInnerChannel()
        {
            if (ChannelLock == null)
            {
                return;
            }

            lock (ChannelLock)
            {
                // Each new channel gets the Faulted handler, so a replacement channel is replaced
                // again if it faults too.
                Channel = ChannelFactory.CreateChannel();
                ((ICommunicationObject)Channel).Faulted += Channel_Faulted;
            }
        }

        protected void Channel_Faulted(object sender, EventArgs e)
        {
            if (ChannelLock == null)
            {
                return;
            }

            lock (ChannelLock)
            {
                try
                {
                    // The event is reset while the old channel is aborted and a new one is built,
                    // and it is set again in finally even if creation throws.
                    _proxyCreateLock.Reset();

                    Abort();
                    CreateInnerChannel();
                }
                finally
                {
                    _proxyCreateLock.Set();
                }
            }
        }

        protected void Abort()
        {
            if (ChannelLock == null)
            {
                return;
            }

            lock (ChannelLock)
            {
                try
                {
                    var channel = (ICommunicationObject)Channel;

                    if (channel == null)
                    {
                        return;
                    }

                    // Unhooking the handler first means the old channel no longer triggers a
                    // replacement; any exception during abort is ignored.
                    channel.Faulted -= Channel_Faulted;
                    channel.Abort();
                }
                catch
                {
                    // ignored
                }
            }
        }

        #region IDisposable impl

        public void Dispose()
        {
            Release();
        }

        #endregion
    }
}
