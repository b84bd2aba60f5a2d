using System;
using System.Collections.Generic;

namespace UiPath.Models
{
    /// <summary>
    /// Describes one job sent to the robot service; Clone copies the collections so that edits to a
    /// clone do not change the original.
    /// </summary>
    public class JobModel : ICloneable
    {
        public JobModel()
        {
            ClientLogsOnly = false;
        }

        public WorkflowFileInfo WorkflowFile { get; set; }

        /// <summary>
        /// The Parent Project folder
        /// </summary>
        public string RootProjectDirectory { get; set; }

        /// <summary>
        /// The workflow input arguments
        /// </summary>
        public IDictionary<string, object> InputArguments { get; set; }

        public bool Debug { get; set; }

        public string User { get; set; }
        public string Password { get; set; }
        public string CredentialTarget { get; set; }

        /// <summary>
        /// Workflow type: Start or Remote
        /// </summary>
        public int Type { get; set; }
        /// <summary>
        /// Extension values are passed from Studio to local Robot and can store project specific settings
        /// </summary>
        public IDictionary<string, object> Extension { get; set; }

        public SettingsDictionary ExecutionSettings { get; set; }

        /// <summary>
        /// Id of the job this job was started from.
        /// </summary>
        public Guid ParentId { get; set; }

        public Guid RobotId { get; set; }

        public bool ClientLogsOnly { get; set; }

        public Guid Id { get; set; }

        /// <summary>
        /// id for DPAPI encryption
        /// </summary>
        public Guid InternalCredentialId { get; set; }

        /// <summary>
        /// Used to identify jobs that have some access to the main job (parent)
        /// in the current session (to obtain the Command Line arguments)
        /// </summary>
        public bool IsChildWorkflow { get; set; }

        // CommandLine only
        public string ProjectName { get; set; }
        public Guid ProcessKey { get; set; }
        public string RobotName { get; set; }

        /// <summary>
        /// Removes the password and credential target, for example before the model is logged or
        /// sent on.
        /// </summary>
        public void ClearSensitiveData()
        {
            Password = null;
            CredentialTarget = null;
        }

        /// <summary>
        /// Shallow copy override
        /// </summary>
        public object Clone()
        {
            var job = (JobModel)this.MemberwiseClone();
            job.InputArguments = InputArguments == null ? null : new Dictionary<string, object>(InputArguments);
            job.Extension = Extension == null ? null : new Dictionary<string, object>(Extension);
            if (ExecutionSettings != null)
            {
                job.ExecutionSettings = new SettingsDictionary(ExecutionSettings);
            }

            return job;
        }

        /// <summary>
        /// Prefix test, ignoring case; workflowFile must not be null.
        /// </summary>
        public bool Installed(string workflowFile)
        {
            return RootProjectDirectory != null && workflowFile.StartsWith(RootProjectDirectory, StringComparison.OrdinalIgnoreCase);
        }
    }
}
