/*
 * Describes what a job runs: a workflow file (.xaml or .json) or a NuGet package, given either as
 * a .nupkg path or as an id and version. The path constructor derives file name, directory and
 * extension and, for packages, splits the id and version out of the file name; a private
 * constructor lets JSON restore every property as stored. IsNugetPackage is true whenever
 * PackageId is set.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace UiPath.Models
{
    public class WorkflowFileInfo
    {
        [JsonConstructor]
        private WorkflowFileInfo(string packageId, string packageVersion, string directory, string fullPath, string extension, string fileName)
        {
            this.PackageId = packageId;
            this.PackageVersion = packageVersion;
            this.Directory = directory;
            this.FullPath = fullPath;
            this.Extension = extension;
            this.FileName = fileName;
        }

        public WorkflowFileInfo(string packageId, string packageVersion, string projectFolder = null)
        {
            this.PackageId = packageId ?? throw new System.ArgumentNullException(nameof(packageId));
            this.PackageVersion = packageVersion ?? throw new System.ArgumentNullException(nameof(packageVersion));
            this.Directory = projectFolder;
        }

        public WorkflowFileInfo(string workflowFile)
        {
            // never assign nulls to these properties
            this.FullPath = workflowFile ?? throw new System.ArgumentNullException(nameof(workflowFile));
            this.Extension = Path.GetExtension(workflowFile);
            this.FileName = Path.GetFileName(workflowFile);
            this.Directory = Path.GetDirectoryName(workflowFile);

            int matchIndex;
            // The extension match is case-sensitive, so .XAML falls to the default branch and
            // throws.
            switch (this.Extension)
            {
                case ".xaml":
                case ".json":
                    return;
                case ".nupkg":
                    // Finds where a 3- or 4-part numeric version, with an optional dash suffix,
                    // begins before .nupkg. Example: My.Pkg.1.2.3.nupkg matches at index 6, giving
                    // id My.Pkg and version 1.2.3. An index below 1 means no match, or nothing
                    // left for the id.
                    matchIndex = Regex.Match(FileName, @"(\.([0-9])+){3,4}(-[0-9A-Za-z.-]+)?(\.nupkg)$").Index;
                    if (matchIndex < 1)
                    {
                        throw new ArgumentException("Invalid package name ~ " + FileName);
                    }
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(workflowFile), $"Expecting a json, xaml or nupkg file, not {workflowFile}.");
            }
            PackageId = FileName.Substring(0, matchIndex);
            this.PackageVersion = Path.GetFileNameWithoutExtension(FileName).Substring(matchIndex + 1);
        }

        public bool IsXaml => Extension == ".xaml";
        public bool IsJson => Extension == ".json";
        public bool IsNugetPackage => PackageId != null;

        /// <summary>
        /// Full path to the Json, Xaml or Nuspec file
        /// </summary>
        public string FullPath { get; }
        public string FileName { get; }
        public string Directory { get; }
        public string Extension { get; }
        public string PackageId { get; }
        public string PackageVersion { get; }

        public override string ToString()
        {
            // For the id-and-version form, ("Pkg", "1.0.0", "lib") gives Pkg.1.0.0.nupkg inside
            // lib.
            return this.FullPath ?? System.IO.Path.Combine(this.Directory ?? "", $"{this.PackageId}.{this.PackageVersion}.nupkg");
        }
    }
}
