/*
 * Main window whose header shows an edition-dependent title, extended with the current project
 * name while a project is open. The title is recomputed when the edition changes, and
 * ApplicationHeader raises PropertyChanged for binding. Whether the window may close is left to
 * the shell view model.
 */
using System;
using System.ComponentModel;

using System.Windows;

using Catel.IoC;
using Catel.MVVM.Views;

using Orchestra;
using Orchestra.Views;

using UiPath.Core;
using UiPath.Project.SourceControl;
using UiPath.Project;

using UiPath.Workflow.Properties;
using UiPath.Workflow.ViewModels;

namespace UiPath.Workflow.Views
{
    /// <summary>
    /// Interaction logic for AppWindow.xaml
    /// </summary>
    public partial class AppWindow : IShell, INotifyPropertyChanged
    {
        /// <summary>
        /// Default title, replaced in the constructor by InitializeApplicationTitle.
        /// </summary>
        private string _applicationTitle = Properties.Resources.Title;
        private ISystemInfoService _systemInfo;
        private string _applicationHeader = Properties.Resources.Title;

        public ShellViewModel ShellViewModel { get; set; }

        public string ApplicationHeader
        {
            get { return _applicationHeader; }
            set
            {
                _applicationHeader = value;
                OnPropertyChanged(nameof(ApplicationHeader));
            }
        }

        public AppWindow()
        {
            ProjectManager.ProjectOpened += Project_ProjectOpened;
            ProjectManager.ProjectClosed += Project_ProjectClosed;
            ShellViewModel = new ShellViewModel();
            _systemInfo = ServiceLocator.Default.ResolveType<ISystemInfoService>();

            // If the edition service is not resolved, the edition check gives null and the default
            // Title is used.
            if (_systemInfo != null)
            {
                _systemInfo.EditionChanged += OnEditionChanged;
            }

            InitializeApplicationTitle();
            // Set on the field directly, so no PropertyChanged is raised during construction.
            _applicationHeader = _applicationTitle;
            InitializeComponent();
        }

        private void InitializeApplicationTitle()
        {
            if (_systemInfo?.Edition == Edition.Community)
            {
                _applicationTitle = Properties.Resources.CommunityTitle;
            }
            else
            {
                _applicationTitle = Properties.Resources.Title;
            }
        }

        private void AppWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // WPF reads e.Cancel after this handler returns, so the result only takes effect if
            // CanClose runs its callback before then.
            ShellViewModel.CanClose(canClose =>
            {
                e.Cancel = !canClose;

                if (canClose)
                {
                    ShellViewModel.OnClosing();
                }
            });
        }

        private void OnEditionChanged(object sender, EventArgs e)
        {
            InitializeApplicationTitle();
            // Reuses the opened handler to rebuild the header with the new title and the current
            // project name; it ignores its arguments, so nulls are fine.
            Project_ProjectOpened(null, null);
        }

        private void Project_ProjectClosed(object sender, ProjectEventArgs e)
        {
            ApplicationHeader = _applicationTitle;
        }

        private void Project_ProjectOpened(object sender, ProjectEventArgs e)
        {
            // With no project or a blank name the header is the bare title; otherwise it is "title
            // - name".
            if (ProjectManager.CurrentProject == null || string.IsNullOrWhiteSpace(ProjectManager.CurrentProject.Name))
            {
                ApplicationHeader = _applicationTitle;
                return;
            }

            ApplicationHeader = $"{_applicationTitle} - {ProjectManager.CurrentProject.Name}";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Explicit IShell member that forwards to Window.Show.
        /// </summary>
        void IShell.Show()
        {
            Show();
        }
    }
}
