using System.Windows;

using Catel;
using Catel.IoC;
using Catel.Logging;

using Orchestra;
using Orchestra.Services;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The constructor does no work of its own beyond creating the instance.
        /// </summary>
        public App()
        {
        }
    }
}
