using System.Windows.Controls;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for WorkspaceExplorerView.xaml
    /// </summary>
    public partial class WorkspaceExplorerView : UserControl
    {
        /// <summary>
        /// The constructor does no work of its own beyond creating the instance.
        /// </summary>
        public WorkspaceExplorerView()
        {
        }
    }
}
