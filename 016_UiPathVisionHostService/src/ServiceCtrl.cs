/*
 * Hosts HostService on an unsecured net.tcp endpoint whose address is tied to this process's id,
 * then creates a sync file, also tied to the process id. Start opens the host before it creates
 * the file, and Stop closes them in the same order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Xml;
using UiPath.Vision.Hosting;
using UiPath.Vision.Hosting.Service;
using ServiceConfig = UiPath.Vision.Hosting.ServiceConfig;

namespace UiPath.Vision.Host.Service
{
    internal static class ServiceCtrl
    {
        /// <summary>
        /// Holds the host that Start opens, and null until then.
        /// </summary>
        private static ServiceHost _serviceHost;
        private static FileStream _sSyncFile;

        public static void Start()
        {
            var processId = Process.GetCurrentProcess().Id;
            var endPointAddress = ServiceConfig.GetServiceHostEndPointAddress(typeof(IHostService), processId);

            _serviceHost = CreateServiceHost(typeof(IHostService), typeof(HostService), endPointAddress);
            _serviceHost.Open();

            // Because the file is created only after Open returns, its presence means the endpoint
            // is listening. DeleteOnClose removes the file when Stop closes it, and
            // FileMode.Create overwrites any leftover file.
            _sSyncFile = new FileStream(ServiceConfig.GetSyncFilePath(processId), FileMode.Create, FileAccess.Write,
                FileShare.Read | FileShare.Delete, 1, FileOptions.DeleteOnClose);
        }

        private static ServiceHost CreateServiceHost(Type contractType, Type implementationType,
            string endPointAddress)
        {
            var serviceHost = new ServiceHost(implementationType);

            // Sizes and reader quotas are set to their maximums so large messages are not
            // rejected.
            serviceHost.AddServiceEndpoint(contractType,
                new NetTcpBinding(SecurityMode.None) { MaxBufferSize = Int32.MaxValue, MaxReceivedMessageSize = Int32.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max }, endPointAddress);

            var smb = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>() ?? new ServiceMetadataBehavior();
            serviceHost.Description.Behaviors.Add(smb);

            // No metadata exchange endpoint: under Mono a second TCP endpoint cannot share the
            // service's port, and clients build their channel from the contract.

            return serviceHost;
        }

        public static void Stop()
        {
            // The null checks let Stop run safely before Start or after a failed Start.
            _serviceHost?.Close();
            _sSyncFile?.Close();
        }
    }
}
