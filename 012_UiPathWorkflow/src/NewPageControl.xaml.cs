using System.Windows.Controls;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for NewPageControl.xaml
    /// </summary>
    public partial class NewPageControl :UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; there is no other setup here.
        /// </summary>
        public NewPageControl()
        {
            InitializeComponent();
        }
    }
}
