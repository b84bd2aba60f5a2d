using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace DorriVia
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App : Application
    {
        private BackgroundTaskDeferral _edgeAppServiceDeferral = null;
        private BackgroundTaskDeferral _desktopBridgeAppServiceDeferral = null;
        private AppServiceConnection _edgeConnection = null;
        private AppServiceConnection _desktopBridgeConnection = null;


        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            this.InitializeComponent();
            Logger.SetName("EdgeNativeHost");
        }
        protected async override void OnBackgroundActivated(BackgroundActivatedEventArgs args)
        {
            base.OnBackgroundActivated(args);
            var backgroundTaskInstance = args.TaskInstance;
            // Only app service activations are handled; any other trigger is ignored without
            // taking a deferral.
            if (backgroundTaskInstance.TriggerDetails is AppServiceTriggerDetails)
            {
                var details = backgroundTaskInstance.TriggerDetails as AppServiceTriggerDetails;
                // A caller from this same package is taken to be the desktop component; any other
                // caller is treated as the browser.
                if (details.CallerPackageFamilyName == Package.Current.Id.FamilyName)
                {
                    Logger.Info("EdgeDesktopBridge AppService start setup");
                    // The deferral keeps this background task alive until a close or cancel
                    // handler completes it.
                    _desktopBridgeAppServiceDeferral = backgroundTaskInstance.GetDeferral();
                    backgroundTaskInstance.Canceled += OnDesktopBridgeAppServiceCanceled;

                    _desktopBridgeConnection = details.AppServiceConnection;
                    _desktopBridgeConnection.RequestReceived += OnDesktopBridgeAppServiceRequestReceived;
                    _desktopBridgeConnection.ServiceClosed += OnDesktopBridgeAppServiceClosed;

                    Logger.Info("EdgeDesktopBridge AppService setup complete");
                }
                else
                {
                    Logger.Info("Edge browser AppService start setup");
                    // Only one browser connection is kept; a second activation takes no deferral
                    // and wires no handlers.
                    if (_edgeConnection != null)
                    {
                        Logger.Info("Edge browser connection already exists");
                        // Already connected, shouldn't happen
                    }
                    else
                    {
                        _edgeAppServiceDeferral = backgroundTaskInstance.GetDeferral();
                        backgroundTaskInstance.Canceled += OnEdgeAppServiceCanceled;

                        _edgeConnection = details.AppServiceConnection;

                        try
                        {
                            Logger.Info("Launch EdgeDesktopBridge");
                            await FullTrustProcessLauncher.LaunchFullTrustProcessForCurrentAppAsync();
                            Logger.Info("Wait for EdgeDesktopBridge connection");
                            // Polls every 100 ms until the desktop activation sets the connection;
                            // there is no timeout, so this waits indefinitely if it never
                            // connects.
                            while (_desktopBridgeConnection == null)
                            {
                                await Task.Delay(100);
                            }
                            Logger.Info("EdgeDesktopBridge connected");
                        }
                        catch (Exception e)
                        {
                            // On failure the dialog is shown, yet the browser handlers below are
                            // still attached.
                            await (new MessageDialog("Can't start Desktop Bridge. " + e.Message, "UiPath Edge Native Extension")).ShowAsync();
                        }

                        // Handlers are attached only after the wait, so browser requests are not
                        // relayed before the desktop side is connected.
                        _edgeConnection.RequestReceived += OnEdgeAppServiceRequestReceived;
                        _edgeConnection.ServiceClosed += OnEdgeAppServiceClosed;

                        Logger.Info("Edge browser AppService setup complete");
                    }
                }
            }
        }

        async void OnEdgeAppServiceRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // Get a deferral so that the service isn't terminated.
            var messageDeferral = args.GetDeferral();
            try
            {
                // With no desktop connection the request is left without a response and only the
                // deferral is completed.
                if (_desktopBridgeConnection == null)
                {
                    // Can't handle message - no connection to Desktop Bridge
                }
                else
                {
                    // The browser message is passed through unchanged and the desktop reply is
                    // returned as the browser's response.
                    var response = await _desktopBridgeConnection.SendMessageAsync(args.Request.Message);
                    await args.Request.SendResponseAsync(response.Message);
                }

            }
            finally
            {
                // Complete the message deferral so that the platform knows that we're done responding to the app service request.
                // Note for error handling: this must be called even if SendResponseAsync() throws an exception.
                messageDeferral.Complete();
            }
        }

        void OnEdgeAppServiceCanceled(
            IBackgroundTaskInstance sender,
            BackgroundTaskCancellationReason reason)
        {
            DoOnEdgeConnectionClosed();
        }


        void OnEdgeAppServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            DoOnEdgeConnectionClosed();
        }

        /// <summary>
        /// Either close or cancel of the browser side tears down both sides and releases both
        /// deferrals, letting the background tasks end.
        /// </summary>
        private void DoOnEdgeConnectionClosed()
        {
            Logger.Info("Edge browser connection closed");

            // Disposing the desktop connection ends its session together with the browser's.
            if (_desktopBridgeConnection != null)
            {

                _desktopBridgeConnection.Dispose();
                _desktopBridgeConnection = null;
            }

            if (_edgeAppServiceDeferral != null)
            {
                _edgeAppServiceDeferral.Complete();
                _edgeAppServiceDeferral = null;
            }
            if (_desktopBridgeAppServiceDeferral != null)
            {
                _desktopBridgeAppServiceDeferral.Complete();
                _desktopBridgeAppServiceDeferral = null;
            }

            // Cleared last so that a later browser activation is accepted as a new connection.
            _edgeConnection = null;
        }

        async void OnDesktopBridgeAppServiceRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // Get a deferral so that the service isn't terminated.
            var messageDeferral = args.GetDeferral();
            try
            {
                // Messages from the desktop side are pushed to the browser; the browser's reply is
                // not used.
                await _edgeConnection.SendMessageAsync(args.Request.Message);
            }
            finally
            {
                // Complete the message deferral so that the platform knows that we're done with the app service request.
                // Note for error handling: this must be called even if SendMessageAsync() throws an exception.
                messageDeferral.Complete();
            }
        }

        void OnDesktopBridgeAppServiceCanceled(
            IBackgroundTaskInstance sender,
            BackgroundTaskCancellationReason reason)
        {
            DoOnDesktopBridgeConnectionClosed();
        }

        void OnDesktopBridgeAppServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            DoOnDesktopBridgeConnectionClosed();
        }

        /// <summary>
        /// Mirrors DoOnEdgeConnectionClosed: losing the desktop side also disposes the browser
        /// connection and completes both deferrals.
        /// </summary>
        private void DoOnDesktopBridgeConnectionClosed()
        {
            Logger.Info("DesktopBridge connection closed");

            if (_edgeConnection != null)
            {

                _edgeConnection.Dispose();
                _edgeConnection = null;
            }

            if (_edgeAppServiceDeferral != null)
            {
                _edgeAppServiceDeferral.Complete();
                _edgeAppServiceDeferral = null;
            }
            if (_desktopBridgeAppServiceDeferral != null)
            {
                _desktopBridgeAppServiceDeferral.Complete();
                _desktopBridgeAppServiceDeferral = null;
            }

            // Cleared last; a later activation waiting in the poll loop depends on this being set
            // again by a new desktop connection.
            _desktopBridgeConnection = null;
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used such as when the application is launched to open a specific file.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            Logger.Info("Launched by the user");
            // RunSynchronously starts the lambda on this thread, but it returns at the first
            // await, so OnLaunched returns before the dialog closes.
            new Task(async () =>
            {
                await (new MessageDialog("This app is launched automatically by Edge browser. Application will now close", "UiPath Edge Native Extension")).ShowAsync();
                // Exit runs only after the user dismisses the dialog.
                Current.Exit();
            }).RunSynchronously();
        }
    }
}
