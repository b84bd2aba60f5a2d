using System.Windows;
using System.Windows.Controls;

using Catel;
using Catel.IoC;
using Catel.MVVM;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for ToolboxView.xaml
    /// </summary>
    public partial class ToolboxView
    {
        /// <summary>
        /// The constructor does no work of its own beyond creating the instance.
        /// </summary>
        public ToolboxView()
        {
        }
    }
}
