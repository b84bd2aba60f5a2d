/*
 * Copies and prunes PNG screenshots referenced by workflow files. ExtractUsedImageIds reads each
 * workflow's InformativeScreenshot attributes; GetUsedScreenshots maps those ids to existing files
 * in a folder. ImportScreenshots copies the used ones into the current project, and
 * RemoveUnusedScreenshots recycles the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using UiPath.Project;
using UiPath.Workflow.Properties;

namespace UiPath.Workflow.Utilities
{
    internal class ScreenshotsHelper
    {
        public static void ImportScreenshots(IEnumerable<string> workflows)
        {
            // The source project is resolved from the first workflow only, so all workflows are
            // expected to come from that one project.
            if (!workflows.Any()) return;

            var workflowDir = ProjectManager.GetProjectDirectory(workflows.First());
            if (null == workflowDir) return;

            var srcScreenshotDir = Path.Combine(workflowDir, Resources.ImageFolder);
            var destScreenshotDir = ProjectManager.CurrentProject.ScreenshotsFolder;

            // With no source image folder there is nothing to copy, and no destination folder is
            // created.
            if (!Directory.Exists(srcScreenshotDir)) return;

            Directory.CreateDirectory(destScreenshotDir);
            var imagesToCopy = GetUsedScreenshots(workflows, srcScreenshotDir);

            foreach (var srcImagePath in imagesToCopy)
            {
                var destImgPath = Path.Combine(destScreenshotDir, Path.GetFileName(srcImagePath));
                // Existing files of the same name in the destination are overwritten.
                File.Copy(srcImagePath, destImgPath,true);
            }
        }

        private static IEnumerable<string> GetUsedScreenshots(IEnumerable<string> workflows, string srcScreenshotDir)
        {
            var allScreenshots = Directory.GetFiles(srcScreenshotDir, "*.png");
            IEnumerable<string> screenshots;
            try
            {
                var imgIds = new List<string>();
                foreach (var workflowFile in workflows)
                {
                    imgIds.AddRange(WorkflowDataExtractor.ExtractUsedImageIds(workflowFile));
                }

                // Example: id "abc" becomes "<srcScreenshotDir>\abc.png", the same form
                // Directory.GetFiles returns, so Intersect keeps only ids whose file exists.
                screenshots = imgIds.Select(id => Path.Combine(srcScreenshotDir, id) + ".png");
                screenshots = allScreenshots.Intersect(screenshots);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(new Exception(Resources.ParseForScreenshotsError, ex), "UiPath Studio Error", false);
                // If a workflow cannot be parsed, every screenshot in the folder is treated as
                // used.
                screenshots = allScreenshots;
            }

            return screenshots;
        }

        public static void RemoveUnusedScreenshots()
        {
            var dir = ProjectManager.CurrentProject.ScreenshotsFolder;
            var fileExtension = Resources.WorkflowExtension;
            var allScreenshots = Directory.GetFiles(dir,"*.png");
            var workflows = Directory.GetFiles(ProjectManager.CurrentProject.ProjectDirectory, $"*{fileExtension}", SearchOption.AllDirectories);
            var usedScreenshots = GetUsedScreenshots(workflows, dir);
            // Because of that fallback, a parse error leaves nothing to delete here.
            var unusedScreenshots = allScreenshots.Except(usedScreenshots);
            foreach (var screenshot in unusedScreenshots)
            {
                // Files go to the recycle bin, and only error dialogs are shown.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(screenshot, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
        }

    }

    static class WorkflowDataExtractor
    {
        public static List<string> ExtractUsedImageIds(string workflowFile)
        {
            var imageIds = new List<string>();
            using (var reader = new XmlTextReader(workflowFile))
            {
                while (reader.Read())
                {
                    // Checks the attribute on each node the reader visits; MoveToElement returns
                    // the reader to its element before the next Read.
                    var att = reader.GetAttribute("InformativeScreenshot");
                    if (att != null)
                        imageIds.Add(att);
                    reader.MoveToElement();
                }
            }
            return imageIds;
        }

    }

}
