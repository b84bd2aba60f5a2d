using System;
using System.Threading.Tasks;
using Catel.Data;
using Catel.MVVM;
using Orchestra;
using UiPath.Shared;
using Catel.Reflection;

namespace UiPath.Workflow.ViewModels
{
    /// <summary>
    /// SplashScreenViewModel class.
    /// </summary>
    public class SplashScreenViewModel : ViewModelBase
    {

        #region Properties

        public string Copyright
        {
            get { return GetValue<string>(CopyrightProperty); }
            private set { SetValue(CopyrightProperty, value); }
        }
        /// <summary>
        /// Registers the property with Catel so GetValue and SetValue store its value.
        /// </summary>
        public static readonly PropertyData CopyrightProperty = RegisterProperty(nameof(Copyright), typeof(string));


        public string Version
        {
            get { return GetValue<string>(VersionProperty); }
            private set { SetValue(VersionProperty, value); }
        }
        public static readonly PropertyData VersionProperty = RegisterProperty(nameof(Version), typeof(string));


        public DateTime BuildDate
        {
            get { return GetValue<DateTime>(BuildDateProperty); }
            private set { SetValue(BuildDateProperty, value); }
        }
        public static readonly PropertyData BuildDateProperty = RegisterProperty(nameof(BuildDate), typeof(DateTime));

        #endregion
        #region Constructor
        /// Initializes a new instance of the <see cref="SplashScreenViewModel"/> class.
        public SplashScreenViewModel()
        {
        }
        #endregion

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            var assembly = AssemblyHelper.GetEntryAssembly();
            if (assembly != null)
            {
                Title = assembly.Title();
                Copyright = assembly.Copyright() + " " + DateTime.UtcNow.Year;
                Version = assembly.GetVersionWithPrereleaseTag();
                // The assembly's linker time is shown as the build date.
                BuildDate = assembly.GetLinkerTime();
            }
        }
    }
}
