/*
 * Tests the studio project pieces in a fresh temp folder for each test. It covers loading and
 * saving project.json, workflow and project templates, and the file-system source control with its
 * events. It also covers packing and pushing a package to a local HTTP feed, and finding an
 * activity assembly inside installed packages. xUnit builds a new instance per test, so the
 * constructor creates the folder and Dispose deletes it with everything in it. The
 * project-template test also cleans up its own folder under the machine templates folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UiPath.Configuration;
using UiPath.Project.Deploy;
using UiPath.Project.SourceControl;
using UiPath.Project.Templates;
using Xunit;

namespace UiPath.Project.Tests
{
    /// <summary>
    /// The studio's project jobs: its project file, templates, the plain file-system source
    /// control and packing a project for a feed.
    /// </summary>
    public class ProjectTests : IDisposable
    {
        /// <summary>
        /// Guid "N" format gives 32 hex digits with no dashes, which keeps the folder name unique.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "prj-" + Guid.NewGuid().ToString("N"));

        public ProjectTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Writes the given JSON as project.json in a new subfolder and loads the project from that
        /// folder.
        /// </summary>
        private WorkflowProject NewProject(string name, string json)
        {
            var folder = Path.Combine(_dir, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "project.json"), json);
            return WorkflowProject.Load(folder);
        }

        [Fact]
        public void ProjectFile_SavesVersionAndDependencies_AndKeepsFieldsItDoesNotKnow()
        {
            var project = NewProject("Invoices", "{ 'name': 'Invoices', 'main': 'Main.xaml', 'projectVersion': '1.0.4', 'dependencies': { 'A': '1.0' } }");
            project.SetDependencies(new Dictionary<string, Version> { { "UiPath.Excel", new Version(2, 1, 0) } });
            // UpdateProjectVersion raises the last part, so 1.0.4 becomes 1.0.5; a project with no
            // version gets 1.0.0, as the unversioned case shows.
            project.UpdateProjectVersion();
            project.Save();

            // Load accepts the project.json path as well as the folder.
            var read = WorkflowProject.Load(Path.Combine(project.ProjectDirectory, "project.json"));
            Assert.Equal(("Invoices", "1.0.5"), (read.Name, read.ProjectVersion));
            Assert.Equal("2.1.0", read.Dependencies.Single(d => d.Key == "UiPath.Excel").Value);
            // The file is read again as raw JSON to show that "main", which the model doesn't set,
            // survives the save.
            Assert.Equal("Main.xaml", (string)JObject.Parse(File.ReadAllText(project.ProjectFile))["main"]);

            var unversioned = NewProject("New", "{ 'name': 'New' }");
            unversioned.UpdateProjectVersion();
            Assert.Equal(("New", "1.0.0"), (unversioned.Name, unversioned.ProjectVersion));
        }

        [Fact]
        public void WorkflowTemplate_SavesWithTheExtension_AndRefusesBadOrTakenNames()
        {
            var template = new WorkflowTemplate("Main") { RootPath = _dir, Content = "<Activity />" };
            Assert.True(template.VerifyNameAndPath());
            template.Save();
            Assert.Equal("<Activity />", File.ReadAllText(Path.Combine(_dir, "Main.xaml")));
            // A name with or without the .xaml extension resolves to the same workflow path.
            Assert.Equal(template.WorkflowPath, new WorkflowTemplate("Main.xaml") { RootPath = _dir }.WorkflowPath);

            // A second verify throws because Main.xaml now exists. A name holding a NUL character
            // throws too, a blank name only returns false, and no name gives a null path.
            Assert.Throws<ArgumentException>(() => template.VerifyNameAndPath());
            Assert.Throws<ArgumentException>(() => new WorkflowTemplate("a\0b") { RootPath = _dir }.VerifyNameAndPath());
            Assert.False(new WorkflowTemplate(" ") { RootPath = _dir }.VerifyNameAndPath());
            Assert.Null(new WorkflowTemplate { RootPath = _dir }.GetWorkflowFullPath());
        }

        [Fact]
        public void ProjectTemplate_CopiesTheTemplateTree_AndRefusesAnExistingProject()
        {
            // The template has to live under the machine templates folder, so it gets a unique
            // name there; the finally block deletes it.
            var source = Path.Combine(MachineConfiguration.ProjectTemplatesFolder, "Sequence-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(source, "Data"));
            File.WriteAllText(Path.Combine(source, "project.json"), "{}");
            File.WriteAllText(Path.Combine(source, "Data", "Config.xlsx"), "x");
            try
            {
                var target = Path.Combine(_dir, "Billing");
                // ProjectDirectoryName picks the template folder by name; Save copies its whole
                // tree, subfolders included, into RootPath.
                var template = new ProjectTemplate { Name = "Billing", RootPath = target, ProjectDirectoryName = Path.GetFileName(source) };
                Assert.True(template.VerifyNameAndPath());
                template.Save();
                Assert.True(File.Exists(Path.Combine(target, "project.json")));
                Assert.Equal("x", File.ReadAllText(Path.Combine(target, "Data", "Config.xlsx")));

                Directory.CreateDirectory(Path.Combine(_dir, "Taken"));
                // An existing target folder fails with a plain Exception; Assert.Throws needs that
                // exact type.
                Assert.Throws<Exception>(() => new ProjectTemplate { Name = "Taken", RootPath = _dir }.VerifyNameAndPath());
            }
            finally { Directory.Delete(source, true); }
        }

        [Fact]
        public void ProjectFileSystem_ListsFiles_AndReportsAddsAndMoves()
        {
            var fs = new ProjectFileSystem();
            var events = new List<ProjectOperationEventArgs>();
            fs.ProjectUpdated += (s, e) => events.Add(e);
            // The file system reports not connected until Connect gives it a root.
            Assert.False(fs.IsConnected());
            fs.Connect(_dir);
            var file = Path.Combine(_dir, "A.xaml");
            File.WriteAllText(file, "");
            // AddItem raises the first event with the file, and MoveItem raises the second,
            // carrying the old path.
            fs.AddItem(file);
            fs.MoveItem(file, Path.Combine(_dir, "B.xaml"));

            Assert.Equal(new[] { Path.Combine(_dir, "B.xaml") }, fs.GetItems());
            Assert.Equal(file, ((ProjectItemsEventArgs)events[0]).AffectedItems.Single());
            var moved = (ProjectItemMovedEventArgs)events[1];
            Assert.Equal((OperationType.Move, file), (moved.OperationType, moved.OldItem));
            // Moving onto an existing directory, here the root itself, throws IOException.
            Assert.Throws<IOException>(() => fs.MoveItem(Path.Combine(_dir, "B.xaml"), _dir));
            fs.DeleteItem(Path.Combine(_dir, "B.xaml"));
            Assert.Empty(fs.GetItems());
            // DeleteItem raises a third event of type Remove and leaves no items.
            Assert.Equal(OperationType.Remove, events[2].OperationType);
        }

        [Fact]
        public void PackAndPublish_PacksTheProjectIntoLibNet45_AndPushesItToTheFeed()
        {
            // The name contains a space; the package id is expected as "My_Project".
            var project = NewProject("My Project", "{ 'name': 'My Project', 'description': 'd', 'projectVersion': '1.0.0' }");
            File.WriteAllText(Path.Combine(project.ProjectDirectory, "Main.xaml"), "<Activity />");
            // A file under .screenshots is expected to stay out of the package.
            Directory.CreateDirectory(Path.Combine(project.ProjectDirectory, ".screenshots"));
            File.WriteAllText(Path.Combine(project.ProjectDirectory, ".screenshots", "s.png"), "");

            // The port falls in 20000 to 39999; for example, Next returning 1234 gives 21234.
            var port = 20000 + new Random().Next(20000);
            // Completed with the path, the API key header and the body length of the first PUT the
            // feed receives.
            var pushed = new TaskCompletionSource<(string, string, long)>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Serves requests until a PUT arrives, answering it 201 and anything else 200.
                // GetContext blocks, so the loop runs on a background task.
                Task.Run(() =>
                {
                    while (!pushed.Task.IsCompleted)
                    {
                        var context = listener.GetContext();
                        var request = context.Request;
                        var body = new MemoryStream();
                        request.InputStream.CopyTo(body);
                        if (request.HttpMethod == "PUT")
                            pushed.SetResult((request.Url.AbsolutePath, request.Headers["X-NuGet-ApiKey"], body.Length));
                        context.Response.StatusCode = request.HttpMethod == "PUT" ? 201 : 200;
                        context.Response.Close();
                    }
                });
                // Replaces the static URL provider so the package manager pushes to this listener
                // with key "key".
                NuGetUrlProvider.Instance = new Feed($"http://127.0.0.1:{port}/");

                var package = ProjectPackageManager.Instance.PackAndPublish(project, 10000);

                // Waits up to 10 seconds for the push.
                Assert.True(pushed.Task.Wait(10000));
                Assert.Equal(("/api/v2/package/", "key"), (pushed.Task.Result.Item1, pushed.Task.Result.Item2));
                Assert.True(pushed.Task.Result.Item3 > 0);
                // Packing raised the version from 1.0.0 to 1.0.1 and wrote it back to
                // project.json, which the check after the listener closes confirms.
                Assert.Equal(($"http://127.0.0.1:{port}/", "My_Project", new Version(1, 0, 1, 0)), (package.Location, package.Id, package.Version));
            }
            Assert.Equal("1.0.1", WorkflowProject.Load(project.ProjectDirectory).ProjectVersion);
            // The package is left in the NuGet temp folder; as a zip, its workflow files sit under
            // lib/net45.
            using (var zip = ZipFile.OpenRead(Path.Combine(UserConfiguration.NugetTempFolder, "My_Project.nupkg")))
            {
                var entries = zip.Entries.Select(e => e.FullName).ToList();
                Assert.Contains("lib/net45/Main.xaml", entries);
                Assert.DoesNotContain(entries, e => e.Contains("screenshots"));
            }
        }

        [Fact]
        public void ActivityPackages_NameTheAssemblyOfAXamlNamespace_WhenAnInstalledPackageHoldsIt()
        {
            // Builds a minimal package holding an empty dll in lib/net45 and lays it out as
            // installed: an Id.Version folder with the .nupkg and the extracted dll.
            var builder = new NuGet.PackageBuilder { Id = "Acme.Activities", Version = new NuGet.SemanticVersion("1.2.0"), Description = "d", Authors = { "a" } };
            var dll = Path.Combine(_dir, "Acme.Activities.dll");
            File.WriteAllText(dll, "");
            builder.PopulateFiles(_dir, new[] { new NuGet.ManifestFile { Source = "Acme.Activities.dll", Target = Path.Combine("lib", "net45") } });
            var packageFolder = Path.Combine(_dir, "activities", "Acme.Activities.1.2.0");
            Directory.CreateDirectory(Path.Combine(packageFolder, "lib", "net45"));
            using (var file = File.Create(Path.Combine(packageFolder, "Acme.Activities.1.2.0.nupkg")))
                builder.Save(file);
            File.Copy(dll, Path.Combine(packageFolder, "lib", "net45", "Acme.Activities.dll"));

            var manager = new ActivityPackageManager(Path.Combine(_dir, "activities"));
            Assert.Equal(Path.Combine(packageFolder, "lib", "net45", "Acme.Activities.dll"),
                manager.FindAssembly("clr-namespace:Acme.Activities;assembly=Acme.Activities", "Click"));
            Assert.Null(manager.FindAssembly("clr-namespace:Acme.Activities;assembly=Other", "Click"));
            Assert.Null(manager.FindAssembly("http://schemas.example/activities", "Click"));
        }

        /// <summary>
        /// Feed stub: the server URL comes from the constructor, the API key is the one the push
        /// header must carry, and there is no activities feed.
        /// </summary>
        private class Feed : INuGetUrlProvider
        {
            public Feed(string url) => NuGetServerUrl = url;
            public string NuGetServerUrl { get; }
            public string NuGetApiKey => "key";
            public string ActivitiesFeed => null;
        }
    }
}
