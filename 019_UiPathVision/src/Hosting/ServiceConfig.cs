using System;
using System.ServiceModel;

namespace UiPath.Vision.Hosting
{
    public static class ServiceConfig
    {
        public enum ProcessorArchitecture
        {
            X86,
            AnyProcessor
        }

        /// <summary>
        /// The contract name and host process id make the pipe address unique for each host
        /// process.
        /// </summary>
        private const string ServiceHostEndpointAddressPrefix = "net.pipe://localhost/UiPath.Vision.Host/BrokerService_{0}_{1}";
        private const string SyncMutexPrefix = "UiPath.Vision_BrokerService_Mutex_";
        public const string ServiceHostProcess = "UiPath.Vision.Host{0}.exe";
        /// <summary>
        /// Used when a caller passes a timeout of zero or less.
        /// </summary>
        internal const int DefaultStartTimeoutMs = 30000; // 30 seconds
        public static readonly TimeSpan CommunicationTimeout = TimeSpan.FromMinutes(10);

        public static string GetServiceHostProcess(ProcessorArchitecture architecture)
        {
            // The x86 host name ends in "32", for example "UiPath.Vision.Host32.exe"; AnyProcessor
            // uses "UiPath.Vision.Host.exe".
            return string.Format(ServiceHostProcess, (architecture == ProcessorArchitecture.AnyProcessor) ? string.Empty : "32");
        }

        public static string GetSyncMutexName(int processId)
        {
            return SyncMutexPrefix + processId;
        }

        public static string GetServiceHostEndPointAddress(Type contractType, int processId)
        {
            return string.Format(ServiceHostEndpointAddressPrefix, contractType.Name, processId);
        }
    }
}
