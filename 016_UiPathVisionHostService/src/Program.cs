using System;
using System.Windows.Forms;
using UiPath.Vision.Host.Service;

namespace UiPath.Vision.Host
{
    internal static class Program
    {
        /// <summary>How often the host checks whether it has been idle long enough to close.</summary>
        private const int IdleCheckIntervalMs = 5000;

        /// <summary>
        /// Opens the service, signals readiness, and runs until Shutdown is called or the service has
        /// been idle for the auto-close time.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            try
            {
                ServiceCtrl.Start();
                Console.WriteLine("Vision host service ready (process {0}).", System.Diagnostics.Process.GetCurrentProcess().Id);

                using (var idleTimer = new Timer { Interval = IdleCheckIntervalMs })
                {
                    idleTimer.Tick += (sender, e) =>
                    {
                        if (HostServiceBase.IsIdle())
                        {
                            Application.Exit();
                        }
                    };
                    idleTimer.Start();
                    Application.Run();
                }

                Console.WriteLine("Vision host service stopped.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Vision host service failed: {0}", ex);
                return 1;
            }
            finally
            {
                ServiceCtrl.Stop();
            }
        }
    }
}
