using System;
using System.Activities;
using System.Activities.Presentation;
using System.IO;
using UiPath.Project;

namespace UiPath.Workflow
{
    public class WorkflowInvokeFactory : IActivityTemplateFactory
    {
        public static string FilePath { get; set; }

        public Activity Create(System.Windows.DependencyObject target)
        {
            try
            {
                // The trailing separator makes the project folder a base folder, so relative
                // paths resolve inside it and not next to it.
                var dir = new Uri(ProjectManager.CurrentProject.ProjectDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                var uri = new Uri(Path.GetFullPath(FilePath));
                // For example, project folder C:\p and file C:\p\sub\a b.xaml give "sub\a b.xaml":
                // unescaped, with backslashes.
                return ActivityHelper.GetInvokeActivity(Uri.UnescapeDataString(dir.MakeRelativeUri(uri).ToString()).Replace('/', Path.DirectorySeparatorChar));
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error", false);
            }
            // Returns null after the error is shown, or when any step fails.
            return null;
        }
    }
}
