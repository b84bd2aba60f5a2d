using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UiPath.Project.Properties;

namespace UiPath.Project
{
    /// <summary>
    /// A studio project: the folder holding the workflows and its project file (project.json).
    /// Fields of the file this class does not know are kept when it is saved again.
    /// </summary>
    public class WorkflowProject
    {
        private readonly JObject _json;

        public string Name { get; set; }
        public string Description { get; set; }
        public string ProjectVersion { get; set; }
        public string ProjectDirectory { get; private set; }
        public IDictionary<string, string> Dependencies { get; private set; } = new Dictionary<string, string>();

        public string ProjectFile => Path.Combine(ProjectDirectory, Resources.ProjectFileName);
        public string ProjectFilePath => ProjectFile;
        public string MainWorkflow => (string)_json["main"];
        public string ScreenshotsFolder => Path.Combine(ProjectDirectory, ".screenshots");

        private WorkflowProject(string projectDirectory, JObject json)
        {
            ProjectDirectory = projectDirectory;
            _json = json;
        }

        /// <summary>
        /// Reads the project from its folder or from its project file.
        /// </summary>
        public static WorkflowProject Load(string path)
        {
            var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            var json = JObject.Parse(File.ReadAllText(Path.Combine(directory, Resources.ProjectFileName)));
            return new WorkflowProject(directory, json)
            {
                Name = (string)json["name"],
                Description = (string)json["description"],
                ProjectVersion = (string)json["projectVersion"],
                Dependencies = (json["dependencies"] as JObject)?.Properties().ToDictionary(p => p.Name, p => (string)p.Value)
                               ?? new Dictionary<string, string>()
            };
        }

        public void SetDependencies(IDictionary<string, Version> dependencies)
        {
            Dependencies = dependencies.ToDictionary(d => d.Key, d => d.Value.ToString());
        }

        /// <summary>
        /// Raises the last part of the version by one; a project without a version starts at 1.0.0.
        /// </summary>
        public void UpdateProjectVersion()
        {
            Version.TryParse(ProjectVersion, out var version);
            ProjectVersion = version == null ? "1.0.0" : new Version(version.Major, version.Minor, Math.Max(version.Build, 0) + 1).ToString();
        }

        public void Save()
        {
            _json["name"] = Name;
            _json["description"] = Description;
            _json["projectVersion"] = ProjectVersion;
            _json["dependencies"] = JObject.FromObject(Dependencies);
            File.WriteAllText(ProjectFile, _json.ToString());
        }
    }
}
