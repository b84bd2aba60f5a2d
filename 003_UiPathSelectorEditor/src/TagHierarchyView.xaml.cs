/*
 * Code-behind for the tag hierarchy view; its constructor only loads the layout defined in XAML.
 */
using Catel.Windows.Controls;

namespace UiPath.SelectorEditor
{
    /// <summary>
    ///     Interaction logic for TagHierarchyView.xaml
    /// </summary>
    public partial class TagHierarchyView
    {
        #region Constructors

        public TagHierarchyView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
