using System;
using System.IO;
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
        /// The contract name and host process id make the address unique for each host process; the
        /// port, on the loopback address, is derived from the process id as well.
        /// </summary>
        private const string ServiceHostEndpointAddressPrefix = "net.tcp://127.0.0.1:{2}/UiPath.Vision.Host/BrokerService_{0}_{1}";
        private const int ServiceHostBasePort = 20000;
        private const int ServiceHostPortRange = 40000;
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

        /// <summary>
        /// The host keeps this file, named like its sync mutex, while its service is open; named
        /// mutexes are not shared between processes under Mono, files are.
        /// </summary>
        public static string GetSyncFilePath(int processId)
        {
            return Path.Combine(Path.GetTempPath(), GetSyncMutexName(processId));
        }

        public static string GetServiceHostEndPointAddress(Type contractType, int processId)
        {
            return string.Format(ServiceHostEndpointAddressPrefix, contractType.Name, processId, ServiceHostBasePort + processId % ServiceHostPortRange);
        }
    }
}
