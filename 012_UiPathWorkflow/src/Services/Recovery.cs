using System.IO;
using System.Windows;

namespace UiPath.Workflow.Services
{
    static class Recovery
    {
		/// <summary>
		/// Determines whether a backup file exists and the user wants to recover it
		/// </summary>
		/// <param name="fullFilePath">The path of the initial file (non-backup path)</param>
		/// <returns>Whether a backup file exists and the user want's to recover it</returns>
		public static bool CanRecoverFile(string fullFilePath)
		{			
			// Without a backup file the user is never asked.
			if (!File.Exists(GetBackupFilePath(fullFilePath)))
				return false;

			return NativeMessageBox.ShowQuestion("Do you want to recover the file?", "Question");
		}

        public static void DeleteBackupFile(string fullFilePath)
        {
            // A blank path returns quietly instead of failing in path handling.
            if (string.IsNullOrWhiteSpace(fullFilePath))
                return;

            var backupPath = GetBackupFilePath(fullFilePath);
            if (File.Exists(backupPath))
                File.Delete(backupPath);
        }

		/// <summary>
		/// The backup sits next to the file with a "~" prefix, e.g. C:\p\Main.xaml becomes
		/// C:\p\~Main.xaml.
		/// </summary>
		public static string GetBackupFilePath(string fullfilePath)
        {
            return Path.Combine(Path.GetDirectoryName(fullfilePath), "~" + Path.GetFileName(fullfilePath));
        }

        public static void SaveBackup(string workflowPath, string workflowText)
        {
            var backupPath = GetBackupFilePath(workflowPath);

            // A hidden file may refuse overwrite, so its attributes are reset before writing and
            // it is hidden again after.
            if (File.Exists(backupPath))
                File.SetAttributes(backupPath, FileAttributes.Normal);

            File.WriteAllText(backupPath, workflowText);
            File.SetAttributes(backupPath, FileAttributes.Hidden);
        }

		/// <summary>
		/// Promotes the backup file to the initial file
		/// Format example => file initial name: TestProject and the file extension for the promoted file is .xaml 
		/// => filename= TestProject(Autosaved).xaml
		/// </summary>
		/// <param name="filePath">the initial file Path(non-backup path)</param>
		/// <returns>The new path of the promoted file, null if there is no file to promote</returns>
		public static string PromoteBackupFile(string filePath)
		{
			var backupFilePath = GetBackupFilePath(filePath);

			if (!File.Exists(backupFilePath))
				return null;

			var extension = Path.GetExtension(filePath);
			// For C:\p\Main.xaml this gives C:\p\Main(Autosaved).xaml; an existing file of that
			// name is overwritten.
			var promotedPath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + "(Autosaved)" + extension);

			File.WriteAllText(promotedPath, File.ReadAllText(backupFilePath));
			File.SetAttributes(promotedPath, FileAttributes.Temporary);

			// The backup is deleted only after its text has been copied to the promoted file.
			DeleteBackupFile(filePath);

			return promotedPath;
		}
    }
}
