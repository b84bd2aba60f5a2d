/*
 * Keeps a SignalR hub connection subscribed to one topic and raises OnNotificationReceived for
 * each parsed message. InitHub wires the connection events, starts a background reconnect loop and
 * makes the first connection attempt. Closed, Error and any failed attempt set an AutoResetEvent
 * that the loop waits on. ShutdownHub cancels the loop, unsubscribes and stops the connection.
 * While the connection is down, an attempt is made roughly every ten seconds until one succeeds or
 * the client is shut down.
 */
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Service.Orchestrator.Interfaces;

namespace UiPath.Service.Orchestrator.Impl
{
    public class SignalRClient
    {
        private HubConnection _hubConnection;
        private IHubProxy _hubProxy;

        private string _topicName;
        public event Action<ISignalRNotification> OnNotificationReceived;

        private IDisposable _disposableNotificationReceived;

        private Task _taskReconnect;

        /// <summary>
        /// Limits both the connection Stop and the wait for the reconnect task during shutdown.
        /// </summary>
        private TimeSpan _stopTimeout = TimeSpan.FromSeconds(2);
        private readonly CancellationTokenSource _ctsReconnect = new CancellationTokenSource();
        /// <summary>
        /// Auto-reset, so several failure signals raised before the loop waits collapse into one
        /// reconnect attempt.
        /// </summary>
        private readonly AutoResetEvent _signalReconnect = new AutoResetEvent(false);

        public SignalRClient(string topicName)
        {
            _topicName = topicName;
        }

        public async Task InitHub(string hubUrl, string hubName)
        {
            _hubConnection = new HubConnection(hubUrl);
            // Authenticates with the current process's default network credentials.
            _hubConnection.Credentials = CredentialCache.DefaultCredentials;
            _hubProxy = _hubConnection.CreateHubProxy(hubName);

            _hubConnection.Reconnected += () => { Trace.TraceInformation("Reconnected to communication channel."); };
            _hubConnection.Closed += () => { Trace.TraceWarning("Communication channel closed."); _signalReconnect.Set(); };
            _hubConnection.Error += (obj) =>
            {
                Trace.TraceWarning($"Communication channel threw an error on {obj.GetBaseException().Message}");
                _signalReconnect.Set();
            };

            // The loop starts before the first attempt, so a failed first attempt, which sets the
            // signal, is retried.
            _taskReconnect = Task.Run(async () => { await ReconnectHubAsync(); });

            await EstablishCommunication();

        }

        public async Task ShutdownHub()
        {
            // Cancelling first makes the loop exit instead of reconnecting when the Stop call
            // below raises Closed.
            _ctsReconnect.Cancel();

            try
            {
                _disposableNotificationReceived?.Dispose();
                _disposableNotificationReceived = null;

                await _hubProxy.Invoke("unsubscribe", new[] { _topicName });
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Unsubscribe failed, err : " + ex.Message);
            }


            if (_hubConnection != null)
            {
                _hubConnection.Stop(_stopTimeout);
                _hubConnection.Dispose();
                _hubConnection = null;
            }

            if (_taskReconnect != null)
            {
                // Waits at most two seconds; the task reference is dropped even if the loop has
                // not finished.
                _taskReconnect.Wait(_stopTimeout);
                _taskReconnect = null;
            }
        }

        private void NotificationReceived(object obj)
        {
            // Null payloads are ignored; parse errors and exceptions thrown by subscribers are
            // traced and not passed on.
            if (obj == null)
                return;

            try
            {
                var notification = SignalRNotification.FromJsonValue(obj.ToString());

                OnNotificationReceived?.Invoke(notification);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"SignalR - Failed to parse notification {ex.Message}");
            }
        }

        private async Task ReconnectHubAsync()
        {
            var ct = _ctsReconnect.Token;

            while (true)
            {
                try
                {
                    if (_hubConnection == null)
                        break;

                    // The fixed ten-second delay spaces out attempts; cancellation during the
                    // delay throws OperationCanceledException, which ends the loop.
                    await Task.Delay(10000, ct);

                    // WaitAny returns the lowest signalled index, so cancellation wins when it and
                    // a reconnect signal are both set.
                    if (WaitHandle.WaitAny(new[] { ct.WaitHandle, _signalReconnect }) == 0)
                        break;

                    await EstablishCommunication();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("ReconnectHub error : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns true once connected even if the subscribe call fails, because Subscribe only
        /// traces that error; any other failure sets the reconnect signal.
        /// </summary>
        private async Task<bool> EstablishCommunication()
        {
            try
            {
                Trace.WriteLine("Trying establish hub communication...");

                if (await StartHubConnection())
                {
                    Trace.WriteLine("Connected to communication channel.");
                    await Subscribe();
                    return true;
                }

                Trace.TraceWarning("Unable to connect to communication channel.");
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.GetBaseException().ToString());
            }


            _signalReconnect.Set();
            return false;
        }

        private async Task<bool> StartHubConnection()
        {
            try
            {
                Trace.WriteLine("StartHubConnection Connecting ...");
                await _hubConnection.Start();
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError("HubConnection start failed, err : " + ex.Message + " ");
                return false;
            }
        }

        private async Task Subscribe()
        {
            Trace.WriteLine("UpdatesReceiver Subscribe to topic: " + _topicName);

            // Disposing the previous handler before registering again keeps a reconnect from
            // delivering each notification twice.
            _disposableNotificationReceived?.Dispose();
            _disposableNotificationReceived = null;

            _disposableNotificationReceived = _hubProxy.On<object>(_topicName, NotificationReceived);
            try
            {
                await _hubProxy.Invoke("subscribe", new[] { _topicName });
            }
            catch (Exception ex)
            {
                Trace.TraceError("Subscribe hub failed, err : " + ex.Message + " ");
            }
        }
    }
}
