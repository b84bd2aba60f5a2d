using System;
using System.IO;
using UiPath.Configuration;

namespace UiPath.Project.Templates
{
    /// <summary>
    /// Creates a new project by copying a template folder tree into RootPath.
    /// </summary>
    public class ProjectTemplate : ItemTemplate
    {
        public string ProjectDescription { get; set; }

        public ProjectTemplate()
        {
        }

        /// <summary>
        /// The directory where the template is saved within the project templates folder.
        /// </summary>
        public string ProjectDirectoryName { get; set; }

        public void Save()
        {
            // RootPath itself is created first because the template's root holds no directory
            // entry of its own.
            if (!Directory.Exists(RootPath)) Directory.CreateDirectory(RootPath);

            var sourceDir = Path.Combine(MachineConfiguration.ProjectTemplatesFolder, ProjectDirectoryName);
            // Directories are created before files are copied, so each copy has an existing target
            // folder.
            foreach (var dirPath in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourceDir, RootPath));
            foreach (var newPath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(sourceDir, RootPath));
        }

        /// <summary>
        /// Verifies if the project could be saved in Path directory. If the project is invalid, exceptions are thrown.
        /// </summary>
        public override bool VerifyNameAndPath()
        {
            // The duplicate check tests RootPath joined with Name, while Save copies directly into
            // RootPath.
            if (!base.VerifyNameAndPath()) return false;
            if (Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new Exception("Invalid project name.");
            if (Directory.Exists(Path.Combine(RootPath, Name)))
                throw new Exception($"{Name} already exists.");
            return true;
        }
    }
}
