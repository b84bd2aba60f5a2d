using System.Windows.Controls;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for LibraryExplorerView.xaml
    /// </summary>
    public partial class LibraryExplorerView : UserControl
    {
        /// <summary>
        /// The constructor does no work of its own beyond creating the instance.
        /// </summary>
        public LibraryExplorerView()
        {
        }
    }
}
