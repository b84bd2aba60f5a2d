using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using UiPath.Broker;
using UiPath.Configuration;
using UiPath.Models;
using UiPath.Project.Deploy;
using UiPath.Service.Core;
using UiPath.Service.Impl;
using UiPath.Service.Licenses;
using UiPath.Service.Messages;
using UiPath.Service.Orchestrator;
using UiPath.Service.Settings;
using static UiPath.Service.Messages.Execution;

namespace UiPath.Service
{
    /// <summary>
    /// The robot service: the message dispatcher with all its handlers, served to clients
    /// (UiPathRemote) and executors (ExecutorService) on the endpoints ServiceFactory gives.
    /// </summary>
    public class RobotService
    {
        private readonly IRobotReadWriteSettings _settings;
        private readonly ILicenseManager _jobLicenses;
        private readonly string _executorPath;
        private MessageDispatcher _dispatcher;
        private ServiceHost _remoteHost;
        private ServiceHost _executorHost;

        public const string ExecutorEndpointName = "ExecutorEndpoint";
        public const string ExecutorServiceName = "UiPath.Broker.ExecutorService";

        public RobotService() : this(new RobotSettings(), null, null)
        {
        }

        /// <summary>
        /// licenseManager, when given, is the one jobs are checked with; the server connection always
        /// uses its own.
        /// </summary>
        internal RobotService(IRobotReadWriteSettings settings, ILicenseManager licenseManager, string executorPath)
        {
            _settings = settings;
            _jobLicenses = licenseManager;
            _executorPath = executorPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UiPath.Executor.exe");
        }

        internal IMessageDispatcher Dispatcher => _dispatcher;

        /// <summary>
        /// The executors' endpoint is on the port after the clients' one, since Mono's net.tcp
        /// cannot share a port between two services.
        /// </summary>
        public static ServiceEndpoint ExecutorEndpoint()
        {
            var endpoint = ServiceFactory.Instance.RetrieveServiceEndpoint(false, typeof(IExecutorContract), ExecutorEndpointName, ExecutorServiceName);
            var address = new UriBuilder(endpoint.Address.Uri);
            address.Port++;
            endpoint.Address = new EndpointAddress(address.Uri);
            return endpoint;
        }

        public void Start()
        {
            _settings.Initialize();
            _dispatcher = new MessageDispatcher();
            _dispatcher.Run();

            var licenses = new LicenseManager(_dispatcher);
            var jobLicenses = _jobLicenses ?? licenses;
            var robots = new RobotManager(_dispatcher, jobLicenses, _settings);
            var executors = new ExecutorManager(_dispatcher, _executorPath);
            var nuget = new NugetManager(_dispatcher);
            var installer = new NugetProjectInstaller(nuget);
            new PackageProvider(_dispatcher, installer, nuget);
            var jobs = new JobManager(_dispatcher, robots, jobLicenses, executors, new CredentialStore(), _settings, installer);
            robots.Jobs = jobs;
            new DebugTrackingHandler(_dispatcher, jobs);
            new SettingsHandler(_dispatcher, _settings);
            new OrchestratorConnection(_dispatcher, licenses, _settings, Path.Combine(MachineConfiguration.ProductFolder, "LogQueue.db"));

            _remoteHost = new ServiceHost(new UiPathRemote(_dispatcher, installer));
            var duplex = ServiceFactory.Instance.RetrieveServiceEndpoint(false, typeof(IUiPathRemoteDuplexContract), "DefaultDuplexEndpoint", "UiPath.Broker.UiPathRemote");
            var standard = ServiceFactory.Instance.RetrieveServiceEndpoint(false, typeof(IUiPathRemoteContract), "StandardClient", "UiPath.Broker.UiPathRemote");
            // Mono's net.tcp binds its port once per listen address, so both endpoints share one.
            duplex.ListenUri = standard.ListenUri = new Uri(duplex.Address.Uri, ".");
            standard.Binding = duplex.Binding;
            _remoteHost.AddServiceEndpoint(duplex);
            _remoteHost.AddServiceEndpoint(standard);
            _executorHost = new ServiceHost(new ExecutorService(_dispatcher));
            _executorHost.AddServiceEndpoint(ExecutorEndpoint());
            // Mono sends a plain FaultException as an internal error unless details are included;
            // the services throw only FaultException, whose reason is what the client reports.
            foreach (var host in new[] { _remoteHost, _executorHost })
            {
                host.Description.Behaviors.Find<ServiceBehaviorAttribute>().IncludeExceptionDetailInFaults = true;
            }
            _remoteHost.Open();
            _executorHost.Open();
            Trace.TraceInformation("Robot service listening on " + ServiceFactory.ServiceUrl);
        }

        /// <summary>
        /// Stops running jobs and the server connection, then closes the endpoints.
        /// </summary>
        public void Stop()
        {
            if (_dispatcher == null)
            {
                return;
            }
            try
            {
                _dispatcher.DispatchMessage(new Shutdown()).Wait(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Shutdown: " + ex.GetBaseException().Message);
            }
            foreach (var host in new[] { _remoteHost, _executorHost })
            {
                try
                {
                    host?.Close(TimeSpan.FromSeconds(2));
                }
                catch (Exception)
                {
                    host?.Abort();
                }
            }
            _dispatcher.Stop();
            _dispatcher = null;
        }
    }
}
