/*
 * Starts the vision host executable found beside this assembly and waits for it to signal
 * readiness by creating a temp-folder sync file named after its process id. StartHostService picks
 * the 32-bit or any-CPU executable from ProcessorArchitecture, launches it, and stores the process
 * id only after WaitForHostService returns true. HostProcessId therefore stays 0 until a start
 * succeeds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UiPath.Vision.Hosting.Service;

namespace UiPath.Vision.Hosting
{
    public class HostClient
    {
        private int _hostProcessId;

        public int HostProcessId => _hostProcessId;
        
        /// <summary>
        /// Set at construction and defaulting to X86, which selects the executable name with the
        /// "32" suffix.
        /// </summary>
        public ServiceConfig.ProcessorArchitecture ProcessorArchitecture { get; }

        public HostClient(
            ServiceConfig.ProcessorArchitecture processorArchitecture = ServiceConfig.ProcessorArchitecture.X86)
        {
            ProcessorArchitecture = processorArchitecture;
        }

        public int StartHostService(int timeout)
        {
            var processPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                ServiceConfig.GetServiceHostProcess(ProcessorArchitecture));

            if (!File.Exists(processPath))
            {
                throw new Exception(string.Format("Broker process path not found: {0}", processPath));
            }

            var process = Process.Start(processPath);

            // Readiness means the host has created a sync file named after its process id; timing out
            // throws, but the started process is left running.
            if (!WaitForHostService(timeout, process.Id))
            {
                throw new Exception(string.Format("Error waiting for host service. Timeout: {0}", timeout));
            }

            _hostProcessId = process.Id;

            return _hostProcessId;
        }

        public static bool WaitForHostService(int timeout, int hostProcessId)
        {
            // A zero or negative timeout falls back to ServiceConfig.DefaultStartTimeoutMs, which
            // is 30000 ms.
            if (timeout <= 0)
            {
                timeout = ServiceConfig.DefaultStartTimeoutMs;
            }

            var name = ServiceConfig.GetSyncFilePath(hostProcessId);
            try
            {
                var sw = Stopwatch.StartNew();

                do
                {
                    // Polls every 10 ms; only the file's existence matters.
                    if (File.Exists(name))
                    {
                        return true;
                    }

                    Thread.Sleep(10);
                } while (sw.ElapsedMilliseconds < timeout);

                return false;
            }
            catch (Exception ex)
            {
                // Any exception inside the polling loop is logged and reported as not ready
                // instead of being thrown.
                Trace.TraceError("Error waiting for host service: {0}", ex);
                return false;
            }
        }
    }
}
