/*
 * Wraps an AvailableProcess for display and derives the row's action text, icon key and whether
 * the action button stays visible. Both factories trace any failure during conversion and return
 * null instead of throwing, so callers can simply skip entries that can't be converted.
 */
using System;
using System.Diagnostics;
using UiPath.Models;

namespace UiPath.Robot.Agent
{
    public class AvailableProcessViewModel
    {
        private AvailableProcess _process;

        public static AvailableProcessViewModel FromJobModel(JobModel runningJob)
        {
            try
            {
                var process = new AvailableProcess(runningJob.RobotId, runningJob.ProjectName, runningJob.WorkflowFile, runningJob.Id);
                return new AvailableProcessViewModel {Process = process};
            }
            catch (Exception ex)
            {
                // Any conversion failure ends up here, for example a job whose WorkflowFile is
                // null, which throws inside the AvailableProcess constructor.
                Trace.TraceError("Failed create ProcessViewModel from a JobModel, " + ex.ToString());
            }

            return null;
        }

        public static AvailableProcessViewModel FromPublishedProcess(PublishedProcess publishedProcess)
        {
            try
            {
                // A null or empty RobotKey maps to Guid.Empty. A key that isn't a valid Guid makes
                // Guid.Parse throw, and the factory then returns null.
                var process = new AvailableProcess(string.IsNullOrEmpty(publishedProcess.RobotKey) ? Guid.Empty : Guid.Parse(publishedProcess.RobotKey), publishedProcess.ProcessName,
                    publishedProcess.PackageId, publishedProcess.PackageVersion, publishedProcess.IsInstalled);
                return new AvailableProcessViewModel { Process = process };
            }
            catch(Exception ex)
            {
                Trace.TraceError("Failed create ProcessViewModel from a PublishedProcess, " + ex.ToString());
            }

            return null;
        }

        public AvailableProcess Process
        {
            get { return _process; }
            private set
            {
                _process = value;
            }
        }

        /// <summary>
        /// Running takes precedence over installed, so a running row always shows Stop. A row that
        /// is neither running nor installed needs its package fetched first, so it shows Update.
        /// </summary>
        public string ActionName
        {
            get
            {
                if (_process.IsRunning)
                {
                    return "Stop";
                }
                if (_process.IsInstalled)
                {
                    return "Start";
                }
                return "Update";
            }
        }

        /// <summary>
        /// Uses the same precedence as ActionName, so the icon and the text always describe the
        /// same action.
        /// </summary>
        public string ActionImageRes
        {
            get
            {
                if (_process.IsRunning)
                {
                    return "Stop_Icon";
                }
                if (_process.IsInstalled)
                {
                    return "Run_Icon";
                }
                return "Download_Icon";
            }
        }

        /// <summary>
        /// True for Stop and Update rows; false only for an installed process that is not running,
        /// which is the Start case.
        /// </summary>
        public bool ActionAlwaysVisible
        {
            get
            {
                return _process.IsRunning || !_process.IsInstalled;
            }
        }
    }
}
