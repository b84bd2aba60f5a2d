/*
 * Represents a file node in the workspace tree, shown by its file name and marked as a workflow by
 * its extension.
 */
using System.IO;

using UiPath.Project.Properties;

namespace UiPath.Workflow
{
	public class FileViewModel : WorkspaceTreeItem
	{
		public bool IsWorkflow
		{
			// The two extension checks are exact, case-sensitive string comparisons.
			get { return System.IO.Path.GetExtension(this.Path) == ".uiwf" || System.IO.Path.GetExtension(this.Path) == Resources.WorkflowExtension; }
		}

		public override string DisplayName
		{
			get { return System.IO.Path.GetFileName(this.Path); }
		}

		public FileViewModel(string path, WorkspaceTreeItem parent = null) : base(path, parent)
		{
		}
	}
}
