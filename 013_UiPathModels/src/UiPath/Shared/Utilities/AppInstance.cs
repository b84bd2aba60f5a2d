using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace UiPath.Shared.Utilities
{
    /// <summary>
    /// Single instance and stop signals between the robot's processes, through named wait handles:
    /// a process monitors its stop event, another one sets it.
    /// </summary>
    public static class AppInstance
    {
        public const string TrayClientStart = "UiPath.Robot.TrayClient.Start";
        public const string TrayClientStop = "UiPath.Robot.TrayClient.Stop";
        public const string LocalServiceStop = "UiPath.Robot.LocalService.Stop";

        public enum RobotCommandArgument
        {
            AdminSettings
        }

        private static Mutex _instanceMutex;

        public static event EventHandler StopEvent;

        /// <summary>
        /// Takes the named instance lock; false when another process holds it.
        /// </summary>
        public static bool IsSingle(string instanceName)
        {
            _instanceMutex = new Mutex(true, instanceName, out var createdNew);
            if (!createdNew)
            {
                _instanceMutex.Dispose();
                _instanceMutex = null;
            }
            return createdNew;
        }

        public static void ReleaseInstance()
        {
            _instanceMutex?.ReleaseMutex();
            _instanceMutex?.Dispose();
            _instanceMutex = null;
        }

        /// <summary>
        /// Waits on a background thread for the named stop event and then raises StopEvent.
        /// </summary>
        public static void MonitorStopSignal(string signalName)
        {
            var stopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, signalName);
            var thread = new Thread(() =>
            {
                stopEvent.WaitOne();
                StopEvent?.Invoke(null, EventArgs.Empty);
            }) { IsBackground = true, Name = signalName };
            thread.Start();
        }

        /// <summary>
        /// Sets the named stop event; nothing happens when no process monitors it.
        /// </summary>
        public static void SignalStop(string signalName)
        {
            if (EventWaitHandle.TryOpenExisting(signalName, out var stopEvent))
            {
                using (stopEvent)
                    stopEvent.Set();
            }
        }

        public static bool HasAdministratorRole(WindowsIdentity identity)
        {
            return identity != null && new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Starts UiRobot.exe elevated with the command line of the requested action.
        /// </summary>
        public static void StartUiRobotAsAdministrator(RobotCommandArgument argument)
        {
            var uiRobot = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "UiRobot.exe");
            var arguments = argument == RobotCommandArgument.AdminSettings ? "--connect" : string.Empty;
            Process.Start(new ProcessStartInfo(uiRobot, arguments) { UseShellExecute = true, Verb = "runas" });
        }
    }
}
