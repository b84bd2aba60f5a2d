using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using UiPath.Configuration;
using UiPath.Models.Properties;

namespace UiPath.Models
{
    /// <summary>
    /// Gives the robot service's endpoints (net.tcp on the address of the UIPATH_SERVICE_URL
    /// setting, 127.0.0.1 by default), the shared client proxies, and starts the local service
    /// (UiRobot.exe --service) when no installed one answers.
    /// </summary>
    public class ServiceFactory
    {
        public const string ServiceUrlSetting = "UIPATH_SERVICE_URL";
        public const string DefaultServiceUrl = "net.tcp://127.0.0.1:8733/";

        private static readonly Lazy<ServiceFactory> _instance = new Lazy<ServiceFactory>(() => new ServiceFactory());
        private readonly Dictionary<string, UiPathDuplexProxy> _duplexProxies = new Dictionary<string, UiPathDuplexProxy>();
        private readonly object _lock = new object();
        private Process _localService;

        public static ServiceFactory Instance => _instance.Value;

        /// <summary>
        /// Raised when the local service this process started has exited.
        /// </summary>
        public event Action<Exception> OnServiceClosed;

        public static bool IsServiceInstalled
        {
            get
            {
                try
                {
                    return ServiceController.GetServices().Any(s => s.ServiceName == MachineConfiguration.RobotServiceName);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("IsServiceInstalled exception : " + ex.Message);
                    return false;
                }
            }
        }

        public static string ServiceUrl => Environment.GetEnvironmentVariable(ServiceUrlSetting) ?? DefaultServiceUrl;

        /// <summary>
        /// The endpoint of one contract of a service: {ServiceUrl}{serviceName}/{endpointName}. The
        /// installed and the local service listen on the same address, so localEndpoint changes
        /// nothing here.
        /// </summary>
        public ServiceEndpoint RetrieveServiceEndpoint(bool localEndpoint, Type contractType, string endpointName, string serviceName)
        {
            var url = ServiceUrl;
            if (!Uri.TryCreate(url.EndsWith("/") ? url : url + "/", UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeNetTcp)
            {
                throw new InvalidOperationException(Resources.InvalidConfiguration + " " + ServiceUrlSetting + "=" + url);
            }

            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue };
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            var address = new EndpointAddress(new Uri(baseUri, serviceName + "/" + endpointName));
            return new ServiceEndpoint(ContractDescription.GetContract(contractType), binding, address) { Name = endpointName };
        }

        /// <summary>
        /// One shared proxy per endpoint name. Creating it opens no connection; the first call does.
        /// </summary>
        public UiPathDuplexProxy GetDuplexProxy(string endpointName = "DefaultDuplexEndpoint")
        {
            lock (_lock)
            {
                var key = endpointName ?? string.Empty;
                if (!_duplexProxies.TryGetValue(key, out var proxy))
                {
                    proxy = endpointName == null ? new UiPathDuplexProxy() : new UiPathDuplexProxy(endpointName);
                    _duplexProxies[key] = proxy;
                }
                return proxy;
            }
        }

        /// <summary>
        /// Starts UiRobot.exe --service from this assembly's folder, unless the one started before
        /// is still running. Its output is read and dropped, so it holds none of this process's.
        /// </summary>
        public void StartService()
        {
            lock (_lock)
            {
                if (_localService != null && !_localService.HasExited)
                {
                    return;
                }

                var uiRobot = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "UiRobot.exe");
                Trace.TraceInformation("Starting local service: " + uiRobot + " --service");
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(uiRobot, "--service") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true },
                    EnableRaisingEvents = true
                };
                process.Exited += (sender, args) => OnServiceClosed?.Invoke(new Exception($"UiPath Robot service has stopped (exit code {process.ExitCode})."));
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                _localService = process;
            }
        }
    }
}
