/*
 * A background loop reads the service state and passes it to SetState, which stores it, notifies
 * subscribers and then checks licensing. Between polls the loop waits on a token linked to two
 * sources. Cancelling the stop source ends the loop, while cancelling the refresh source only cuts
 * the wait short, after which a fresh refresh source is made. StartPolling must run before
 * ForceRefresh or StopPolling have any effect, and StopPolling blocks until the loop exits. The
 * broker client is created on first use and shared with the view models through Client.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models.Service.Models;

namespace UiPath.Robot.Agent
{
    /// <summary>
    /// Process-wide singleton that polls the service state every 5 seconds, raises
    /// Polling_StateChanged on change and acquires the server license once per connection.
    /// </summary>
    public class ServiceInstanceManager
    {
        private BrokerClient _brokerClient;
        private CancellationTokenSource _ctsStopPolling;
        private CancellationTokenSource _ctsForceRefresh;
        private Task _taskPolling;
        /// <summary>
        /// Set at start and by every poll that sees Disconnected; cleared only after a license
        /// request returns without throwing.
        /// </summary>
        private bool _shouldAcquireLicense;
        private static ServiceInstanceManager s_instance;

        public event EventHandler<ServiceStateModel> Polling_StateChanged;

        /// <summary>
        /// Starts as a default model (disconnected, no error), so comparisons and view models have
        /// a value before the first poll.
        /// </summary>
        private ServiceStateModel _serviceStateModel = new ServiceStateModel();

        private ServiceInstanceManager()
        {
            _shouldAcquireLicense = true;

            // Read the version from assembly info -> version format is yy.M.d.x
            // Display it with the century prefixed to the yy.M.d part
            try
            {
                AssemblyName assemblyInfo = Assembly.GetEntryAssembly().GetName();
                // ToString(3) keeps the first three version parts, so a version a.b.c.d becomes
                // "20a.b.c". If reading it fails, Version stays null.
                Version = "20" + assemblyInfo.Version.ToString(3);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed get the assembly version, reason " + ex.ToString());
            }
        }

        public static ServiceInstanceManager Instance
        {
            get
            {
                // Created on first access; every later access returns the same instance.
                if (s_instance == null)
                {
                    s_instance = new ServiceInstanceManager();
                }
                return s_instance;
            }
        }

        public string Version { get; }

        public BrokerClient Client
        {
            get
            {
                if (_brokerClient == null)
                {
                    _brokerClient = new BrokerClient();
                }
                return _brokerClient;
            }
        }

        public ServiceStateModel ServiceStateModel
        {
            get { return _serviceStateModel; }
        }

        public void StartPolling()
        {
            // Start polling only if no polling task is running yet
            if (IsPolling)
            {
                return;
            }

            _ctsStopPolling = new CancellationTokenSource();
            _ctsForceRefresh = new CancellationTokenSource();
            // The linked token is cancelled when either source is cancelled, so one wait serves
            // both stop and refresh.
            var ct = CancellationTokenSource.CreateLinkedTokenSource(_ctsStopPolling.Token, _ctsForceRefresh.Token).Token;
            // Passing the stop token to Task.Run means a stop requested before the task begins
            // keeps the loop from running at all.
            _taskPolling = Task.Run(async () =>
            {
                for (; ; )
                {
                    try
                    {
                        var state = new ServiceStateModel();
                        try
                        {
                            // A failed read is stored as Error rather than thrown, so the model
                            // reports the service as unreachable and the loop keeps going.
                            state.StateService = Client.GetServiceState();
                        }
                        catch (Exception ex)
                        {
                            state.Error = ex;
                        }

                        await SetState(state);

                        // Only the delay observes the token. If a refresh was requested during the
                        // read, this throws at once and no wait happens.
                        await Task.Delay(5000, ct);
                    }
                    catch(OperationCanceledException)
                    {
                        // Stop takes precedence. If stop was not requested, the cancel came from
                        // ForceRefresh, so a new refresh source and linked token replace the spent
                        // ones and the loop polls again immediately.
                        if(_ctsStopPolling.IsCancellationRequested)
                        {
                            break;
                        }
                        else
                        {
                            _ctsForceRefresh = new CancellationTokenSource();
                            ct = CancellationTokenSource.CreateLinkedTokenSource(_ctsStopPolling.Token, _ctsForceRefresh.Token).Token;
                        }
                    }
                }
            }, _ctsStopPolling.Token);
        }

        /// <summary>
        /// Cancels the loop and waits for it synchronously. The task is cleared afterwards so
        /// StartPolling can start a new loop.
        /// </summary>
        public void StopPolling()
        {
            if (!IsPolling)
            {
                return;
            }

            _ctsStopPolling?.Cancel();
            _taskPolling.Wait();
            _taskPolling = null;
        }

        /// <summary>
        /// Cancelling the current refresh source wakes the waiting loop; when not polling, this
        /// does nothing.
        /// </summary>
        public void ForceRefresh()
        {
            if (!IsPolling)
            {
                return;
            }

            _ctsForceRefresh?.Cancel();
        }

        /// <summary>
        /// A completed or never-started task counts as not polling, so StartPolling can restart
        /// after the loop has ended.
        /// </summary>
        private bool IsPolling { get { return _taskPolling != null && !_taskPolling.IsCompleted; } }

        private async Task SetState(ServiceStateModel serviceStateModel)
        {
            try
            {
                // A missing model or state is treated like a failed read: a default model carrying
                // an error, so subscribers see the service as unavailable.
                if (serviceStateModel == null || serviceStateModel.StateService == null)
                {
                    serviceStateModel = new ServiceStateModel();
                    serviceStateModel.Error = new ArgumentNullException(nameof(ServiceStateModel.StateService));
                }

                // Only differences in the fields checked by IsSameState replace the stored model
                // and raise the event. For example, a new error with a different message while the
                // service is still unreachable changes nothing.
                if (!_serviceStateModel.IsSameState(serviceStateModel))
                {
                    _serviceStateModel = serviceStateModel;
                    Polling_StateChanged?.Invoke(this, _serviceStateModel);
                }

                // The license check runs on every poll against the stored model, even when the
                // state has not changed.
                await UpdateAcquireLicense(_serviceStateModel.StateService.ConnectionState);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Example: Disconnected re-arms the request; Trying does nothing; the first Connected poll
        /// while armed sends one request; later Connected polls skip it until another Disconnected.
        /// A failed read stores a default model whose state is Disconnected, which also re-arms it.
        /// </summary>
        private async Task UpdateAcquireLicense(ConnectionState connectionState)
        {
            if (connectionState == ConnectionState.Disconnected)
            {
                _shouldAcquireLicense = true;
                return;
            }

            if (!_shouldAcquireLicense || connectionState != ConnectionState.Connected)
            {
                return;
            }

            await AcquireServerLicense();
        }

        private async Task AcquireServerLicense()
        {
            try
            {
                // Using the stop token skips the call if stop was requested before it starts. Any
                // failure leaves the flag set, so the next Connected poll tries again.
                await Task.Run(() =>
                {
                    Client.AcquireServerLicense(true);
                }, _ctsStopPolling.Token);
                _shouldAcquireLicense = false;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Failed acquire server license, ex: " + ex.ToString());
            }
        }
    }
}
