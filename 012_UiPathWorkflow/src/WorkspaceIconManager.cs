/*
 * Supplies icons for workspace tree items: folders and source-control overlays come from drawing
 * brushes in the application resources, while files get the shell's small icon for their
 * extension. Both kinds share one static cache keyed by resource name or by file extension, and
 * lookups that throw yield null instead of an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UiPath.Shared.Utilities;

namespace UiPath.Workflow
{
    public static class WorkspaceIconManager
    {
        public static ImageSource GetWorkspaceItemIcon(string path)
        {
            // File.GetAttributes throws for a path that does not exist, and this method does not
            // catch it.
            var attr = File.GetAttributes(path);

            if (attr.HasFlag(FileAttributes.Directory))
            {
                return GetFolderIcon();
            }
            return GetFileIcon(path);
        }

        public static ImageSource GetOverlayIcon(Project.SourceControl.Status itemStatus)
        {
            string resourceName = "TFS_IncludedIcon";
            // Clean gives no overlay; Added, Renamed and Edited have their own icon, and every
            // other status falls back to the included icon.
            switch (itemStatus)
            {
                case Project.SourceControl.Status.Clean:
                    resourceName = null;
                    break;
                case Project.SourceControl.Status.Added:
                    resourceName = "TFS_AddedIcon";
                    break;
                case Project.SourceControl.Status.Renamed:
                    resourceName = "TFS_RenamedIcon";
                    break;
                case Project.SourceControl.Status.Edited:
                    resourceName = "TFS_EditedIcon";
                    break;
                default:
                    resourceName = "TFS_IncludedIcon";
                    break;
            }

            return GetIconByName(resourceName);
        }
        

        private static ImageSource GetFileIcon(string path)
        {
            try
            {
                string key = Path.GetExtension(path);
                // Keyed by extension only, so once a.xaml has been looked up, b.xaml reuses that
                // icon without asking the shell.
                if (cachedIcons.ContainsKey(key))
                    return cachedIcons[key];

                var icon = IconTools.GetIconForFile(path, ShellIconSize.SmallIcon);

                if (icon == null)
                {
                    // The default icon is cached under its resource name, not under this
                    // extension, so the shell is asked again next time.
                    return GetIconByName(s_defaultFileIconName);
                }

                // Converts the shell's icon handle into a WPF bitmap at the icon's own size.
                var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                cachedIcons.Add(key, source);
                return source;
            }
            catch
            {
                return null;
            }
        }

        public static ImageSource GetFolderIcon()
        {
            return GetIconByName(s_defaultFolderIconName);
        }

        private static ImageSource GetIconByName(string resourceName)
        {
            if (resourceName == null)
            {
                return null;
            }            
 
            try
            {
                if (cachedIcons.ContainsKey(resourceName))
                    return cachedIcons[resourceName];

                // A missing resource or one that is not a DrawingBrush leaves drawing null; the
                // next line then throws, the catch returns null and nothing is cached, so the
                // lookup is retried on later calls.
                DrawingBrush drawing = Application.Current.Resources[resourceName] as DrawingBrush;
                DrawingImage imageSource = new DrawingImage();
                imageSource.Drawing = drawing.Drawing;
                cachedIcons.Add(resourceName, imageSource);
                return imageSource;
            }
            catch
            {
                return null;
            }
        }

        internal static Dictionary<string, ImageSource> cachedIcons = new Dictionary<string, ImageSource>();

        private static string s_defaultFileIconName = "FileExplorerIcon";
        private static string s_defaultFolderIconName = "FolderIcon";
    }
}
