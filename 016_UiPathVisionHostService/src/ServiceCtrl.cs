using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using UiPath.Vision.Hosting;
using UiPath.Vision.Hosting.Service;
using ServiceConfig = UiPath.Vision.Hosting.ServiceConfig;

namespace UiPath.Vision.Host.Service
{
    internal static class ServiceCtrl
    {
        private static ServiceHost _serviceHost;
        private static Mutex _sMutexSync;

        public static void Start()
        {
            var processId = Process.GetCurrentProcess().Id;
            var endPointAddress = ServiceConfig.GetServiceHostEndPointAddress(typeof(IHostService), processId);

            _serviceHost = CreateServiceHost(typeof(IHostService), typeof(HostService), endPointAddress);
            _serviceHost.Open();

            _sMutexSync = new Mutex(false, ServiceConfig.GetSyncMutexName(processId));
        }

        private static ServiceHost CreateServiceHost(Type contractType, Type implementationType,
            string endPointAddress)
        {
            var serviceHost = new ServiceHost(implementationType);

            serviceHost.AddServiceEndpoint(contractType,
                new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxBufferSize = Int32.MaxValue, MaxReceivedMessageSize = Int32.MaxValue }, endPointAddress);

            var smb = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>() ?? new ServiceMetadataBehavior();
            serviceHost.Description.Behaviors.Add(smb);

            serviceHost.AddServiceEndpoint(
                "IMetadataExchange",
                MetadataExchangeBindings.CreateMexNamedPipeBinding(),
                endPointAddress + @"/mex");

            return serviceHost;
        }

        public static void Stop()
        {
            _serviceHost?.Close();
            _sMutexSync?.Close();
        }
    }
}
