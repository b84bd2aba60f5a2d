using System;
using System.IO;
using UiPath.Project.Properties;

namespace UiPath.Project.Templates
{
    public class WorkflowTemplate : ItemTemplate
    {
        public virtual string Content { get; set; }

        /// <summary>
        /// Computed on each read, so it follows later changes to Name and RootPath.
        /// </summary>
        public string WorkflowPath => GetWorkflowFullPath();

        /// <summary>
        /// Defaults the target folder to the process working directory at construction time.
        /// </summary>
        public WorkflowTemplate()
            => RootPath = Environment.CurrentDirectory;

        public WorkflowTemplate(string name) : this()
            => Name = name;

        public override bool VerifyNameAndPath()
        {
            //Throw exceptions when Name or Path are incorrect. Returns false if the base Verify returns false.
            if (!base.VerifyNameAndPath()) return false;
            // Runs only after the base check, so Name is known to be non-blank here.
            if (Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Invalid file name.");
            // Refuses to overwrite an existing workflow file.
            if (File.Exists(GetWorkflowFullPath()))
                throw new ArgumentException($"{Name} already exists.");
            return true;
        }

        /// <summary>
        /// Saves the workflow according to the template.
        /// </summary>
        public virtual void Save(string workflowPath = null)
        {
            workflowPath = workflowPath ?? GetWorkflowFullPath();
            // Overwrites any existing file without asking; the duplicate check happens only in
            // VerifyNameAndPath.
            File.WriteAllText(workflowPath, Content);
        }

        /// <summary>
        /// Gets the full path for the workflow file.
        /// </summary>
        /// <returns>A string</returns>
        public string GetWorkflowFullPath()
        {
            // Null Name gives a null path, and Path.Combine below is never reached with it.
            if (Name == null) return null;

            var name = Name;
            // The extension is appended only if missing, so "Main" and "Main" plus the extension
            // map to the same file.
            if (!name.EndsWith(Resources.WorkflowExtension)) name += Resources.WorkflowExtension;
            return Path.Combine(RootPath, name);
        }
    }
}
