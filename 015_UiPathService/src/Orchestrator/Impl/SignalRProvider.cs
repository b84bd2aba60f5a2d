/*
 * Opens push-notification hub connections and forwards what they receive to the message
 * dispatcher. The factory chooses the channels, and the provider creates one client per channel
 * during InitAsync. Repeated notification ids are dropped for 30 seconds using a memory cache, and
 * each notification is converted into a message for dispatch. ShutdownAsync closes all clients and
 * disposes the cache, so InitAsync must come first for deduplication to work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using UiPath.Service.Core;
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Service.Orchestrator.Models;

namespace UiPath.Service.Orchestrator.Impl
{
    internal class SignalRFactory
    {
        public static ISignalRProvider GetSignalRProvider(IMessageDispatcher dispatcher,
            IOrchestratorVersion versionManager, IOrchestratorSettings settings,
            IEnumerable<RobotDetails> robots)
        {
            // When the server version supports one client per robot, each robot key becomes a
            // channel; otherwise a single channel named by the license key is used.
            if (versionManager.SignalRClientPerRobot)
            {
                return new SignalRProvider(dispatcher, settings,
                    robots.Select(v => v.RobotKey.ToString()));
            }

            return new SignalRProvider(dispatcher, settings, new[] {settings.LicenseKey});
        }
    }
    internal class SignalRProvider : ISignalRProvider
    {
        private readonly IMessageDispatcher _dispatcher;

        protected readonly string _signalRHubUrl;
        protected readonly string _signalRHubName;
        protected readonly IEnumerable<string> _signalChannels;
        
        private MemoryCache _notificationCache;

        private readonly List<SignalRClient> _signalRClients = new List<SignalRClient>();

        public SignalRProvider(IMessageDispatcher dispatcher, IOrchestratorSettings settings, IEnumerable<string> channels)
        {
            _dispatcher = dispatcher;
            _signalRHubUrl = settings.SignalRHubUrl;
            _signalRHubName = settings.SignalRHubName;
            _signalChannels = channels;
          
        }

        public async Task InitAsync()
        {
            // A non-empty client list means InitAsync already ran, so a second call throws instead
            // of opening duplicate connections.
            if (_signalRClients.Count != 0)
                throw new NotSupportedException("SignalR provider already initiated");

            _notificationCache = new MemoryCache("SignalRNotificationCache");
            foreach (var channel in _signalChannels)
            {
                // The client is subscribed and listed before its hub is started, so ShutdownAsync
                // also reaches a client whose InitHub later failed. Channels are connected one
                // after another, not in parallel.
                var signalRClient = new SignalRClient(channel);
                                signalRClient.OnNotificationReceived += SignalRClient_NotificationReceived;
                _signalRClients.Add(signalRClient);

                await signalRClient.InitHub(_signalRHubUrl, _signalRHubName);
            }
        }


        public async Task ShutdownAsync()
        {
            // shutdown async
            var tasks = new List<Task>();
            foreach (var client in _signalRClients)
            {
                tasks.Add(client.ShutdownHub());
            }
            // The list is cleared before the awaits, which also lets InitAsync pass its guard
            // again later.
            _signalRClients.Clear();

            // wait for all clients to be closed
            await Task.WhenAll(tasks.ToArray());

            // clear cache
            _notificationCache?.Dispose();
            _notificationCache = null;
        }

        protected void SignalRClient_NotificationReceived(ISignalRNotification notification)
        {
            if(notification == null) 
                return;

            // check cache to avoid duplicate messages
            if (_notificationCache != null)
            {
                // Deduplication is keyed on the notification Id; with no cache, before InitAsync
                // or after ShutdownAsync, every notification is processed.
                if (_notificationCache.Contains(notification.Id.ToString()))
                    return;

                // add to cache
                _notificationCache.Add(notification.Id.ToString(), notification, new CacheItemPolicy
                {
                    AbsoluteExpiration = DateTime.Now.AddSeconds(30) 
                });
            }

            // Conversion and dispatch errors are only traced, so one bad notification does not
            // propagate out of the hub callback.
            try
            {
                var msg = notification.ToIMessage();
                if (msg == null)
                    return;

                // dispatch
                _dispatcher.DispatchMessage(msg, default);
            }
            catch (Exception err)
            {
                Trace.TraceError("SignalR - Failed to dispatch message " + err.Message);
            }
        }

    }
}
