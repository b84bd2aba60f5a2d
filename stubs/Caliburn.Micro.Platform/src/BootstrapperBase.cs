// Stands in for Caliburn.Micro's platform bootstrapper (Caliburn.Micro.Platform, not served):
// sets the WPF platform provider, hooks the WPF application's start and exit and adds the
// application's assembly to the assemblies searched for views.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

namespace Caliburn.Micro
{
    public abstract class BootstrapperBase
    {
        private readonly bool _useApplication;
        private bool _isInitialized;

        protected BootstrapperBase(bool useApplication = true) => _useApplication = useApplication;

        protected Application Application { get; private set; }

        public void Initialize()
        {
            if (_isInitialized)
                return;
            _isInitialized = true;
            PlatformProvider.Current = new XamlPlatformProvider();
            foreach (var assembly in SelectAssemblies())
                if (!AssemblySource.Instance.Contains(assembly))
                    AssemblySource.Instance.Add(assembly);
            if (_useApplication && (Application = Application.Current) != null)
            {
                Application.Startup += OnStartup;
                Application.Exit += OnExit;
            }
            Configure();
        }

        protected virtual IEnumerable<Assembly> SelectAssemblies() => new[] { GetType().Assembly };

        protected virtual void Configure()
        {
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        protected virtual void OnExit(object sender, EventArgs e)
        {
        }
    }
}
