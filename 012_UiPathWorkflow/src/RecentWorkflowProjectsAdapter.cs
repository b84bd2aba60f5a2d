/*
 * Keeps the recently opened projects in a RecentDocumentManager held by a single shared instance.
 * The list is stored as a serialized string in Settings.Default.RecentProjects. The constructor
 * restores that string and starts an empty list when the setting is blank or cannot be read.
 * SetRecentProject and RemoveProjectFromRecent change the list and then call SaveRecentProjects,
 * which only assigns the setting value and does not call Settings.Default.Save itself.
 */
using ActiproSoftware.Windows.DocumentManagement;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Media;
using UiPath.Project;
using UiPath.Workflow.Properties;

namespace UiPath.Workflow
{
    internal class RecentWorkflowProjectsAdapter
    {
        private const int nrRecentProjects = 10;
        /// <summary>
        /// Read once when the type initializes. It is null if the resource is missing or is not a
        /// DrawingBrush, and then new entries get no icon.
        /// </summary>
        private static DrawingBrush s_folderBrush = System.Windows.Application.Current.Resources["FolderIcon"] as DrawingBrush;
        private static RecentWorkflowProjectsAdapter s_instance = new RecentWorkflowProjectsAdapter();
        public static RecentWorkflowProjectsAdapter Instance { get { return s_instance; } }
        public RecentDocumentManager RecentDocumentManager { get; set; }
        private RecentWorkflowProjectsAdapter()
        {
            RecentDocumentManager = new RecentDocumentManager();

            if (string.IsNullOrWhiteSpace(Settings.Default.RecentProjects))
            {
                // A blank setting is replaced at once by the serialized form of the new empty
                // manager.
                SaveRecentProjects();
            }
            else
            {
                try
                {
                    RecentDocumentManager.Deserialize(Settings.Default.RecentProjects);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());

                    // An unreadable setting is dropped and overwritten with an empty list, so the
                    // error is only traced once.
                    RecentDocumentManager = new RecentDocumentManager();
                    SaveRecentProjects();
                }
            }

            //max projects in history
            RecentDocumentManager.MaxDocumentCount = nrRecentProjects;
        }

        public void SetRecentProject(WorkflowProject project)
        {
            try
            {
                // Matches by exact, case-sensitive string equality between the unescaped URI text
                // and the project directory, so a path differing only in case or a trailing
                // separator adds a second entry.
                var projInList = RecentDocumentManager.Documents.FirstOrDefault(x => Uri.UnescapeDataString(x.Location.OriginalString).Equals(project.ProjectDirectory)) as DocumentReference;

                if (projInList != null)
                {
                    // If the folder is gone, the entry is removed from the list. The timestamp
                    // below is still set on the detached reference but is not saved.
                    if (!Directory.Exists(project.ProjectDirectory))
                    {
                        RecentDocumentManager.Documents.Remove(projInList);
                    }
                    projInList.LastOpenedDateTime = DateTime.Now;
                }
                else
                {
                    projInList = new DocumentReference(new Uri(project.ProjectDirectory))
                    {
                        Name = project.Name,
                        LastOpenedDateTime = DateTime.Now,
                        Description = project.Description
                    };

                    if (s_folderBrush != null)
                    {
                        projInList.ImageSourceLarge = projInList.ImageSourceSmall = new DrawingImage(s_folderBrush.Drawing);
                    }

                    RecentDocumentManager.Documents.Add(projInList);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            // Runs even after a traced exception, so the filtered view reflects whatever changes
            // were made before the failure.
            RecentDocumentManager.RebindFilteredDocuments();
            SaveRecentProjects();
        }

        public void RemoveProjectFromRecent(string projectPath)
        {
            // Uses the same string match as SetRecentProject. An unknown path leaves the list
            // unchanged but still rewrites the setting.
            var projInList = RecentDocumentManager.Documents.FirstOrDefault(x => Uri.UnescapeDataString(x.Location.OriginalString).Equals(projectPath)) as DocumentReference;

            if (projInList != null)
            {
                RecentDocumentManager.Documents.Remove(projInList);
            }

            SaveRecentProjects();
        }

        public void SaveRecentProjects()
        {
            try
            {
                // On failure the error is traced and the setting keeps its previous value.
                Settings.Default.RecentProjects = RecentDocumentManager.Serialize();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }
    }
}
