/*
 * Immutable data for one tray row. The first constructor describes a running job, which is always
 * installed and carries its job id. The second describes a published process, with an empty job id
 * and an install flag supplied by the caller. IsRunning is derived from whether a job id is
 * present.
 */
using System;
using UiPath.Models;

namespace UiPath.Robot.Agent
{
    public class AvailableProcess
    {
        public AvailableProcess(Guid robotId, string processName, WorkflowFileInfo workflowFile, Guid runningJobId)
        {
            RobotId = robotId;
            // A running job with a null or empty project name is shown as "N/A"; the
            // published-process constructor keeps the name exactly as given.
            ProcessName = string.IsNullOrEmpty(processName) ? "N/A" : processName;
            RunningJobId = runningJobId;
            IsInstalled = true;
            PackageId = workflowFile.PackageId;
            PackageVersion = workflowFile.PackageVersion;
        }

        public AvailableProcess(Guid robotId, string processName, string packageId, string packageVersion, bool isInstalled)
        {
            RobotId = robotId;
            ProcessName = processName;
            RunningJobId = Guid.Empty;
            PackageId = packageId;
            PackageVersion = packageVersion;
            IsInstalled = isInstalled;
        }

        public Guid RobotId { get; private set; }

        public string ProcessName { get; private set; }

        public string PackageId { get; private set; }

        public string PackageVersion { get; private set; }

        public Guid RunningJobId { get; private set; }

        public bool IsInstalled { get; private set; }

        /// <summary>
        /// Guid.Empty means "no job", so any row built by the second constructor is never running.
        /// </summary>
        public bool IsRunning { get { return RunningJobId != Guid.Empty; } }
    }
}
