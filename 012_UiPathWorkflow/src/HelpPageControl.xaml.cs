using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

using Catel.IoC;

using Humanizer;

using UiPath.Core.Licensing;

using License = UiPath.Core.Licensing.License;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for HelpPageControl.xaml
    /// </summary>
    public sealed partial class HelpPageControl : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// One shared generator picks both the animation index and the random transform origin.
        /// </summary>
        private readonly Random _random = new Random();
        private bool _animationRunning;
        /// <summary>
        /// Filled once in the constructor from the control's resources; _nrAnimations keeps its
        /// count.
        /// </summary>
        private List<Storyboard> _animationStoryboards;
        private int _nrAnimations;

        private IUpdateService _updateService;

        private ISystemInfoService _editionService;

        #endregion

        #region Constructor

        public HelpPageControl()
        {
            // Any failure while gathering the display values is traced and swallowed, so the
            // properties not yet set stay null and the control still builds.
            try
            {
                _editionService = ServiceLocator.Default.ResolveType<ISystemInfoService>();
                _updateService = ServiceLocator.Default.ResolveType<IUpdateService>();

                var assemblyInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var buildDate = _editionService.BuildDate;
                Version = _editionService.CurrentVersionWithPrereleaseTags;
                // The relative phrase is measured against local midnight today, and the short date
                // follows in parentheses, giving text such as "Built yesterday (short date)".
                Built = $"Built {buildDate.Humanize(utcDate: true, dateToCompareAgainst: DateTime.Now.AtMidnight())} ({buildDate.ToShortDateString()})";
                Copyright = $"{assemblyInfo.LegalCopyright} {DateTime.UtcNow.Year}";

                DeviceId = License.DeviceId;

                // Takes the Caption of the first Win32_OperatingSystem object, and falls back to
                // Environment.OSVersion.VersionString when there is no object or its caption is
                // null.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                {
                    OSName = searcher.Get().OfType<ManagementObject>()
                                     .Select(x => x.GetPropertyValue("Caption"))
                                     .FirstOrDefault()
                                     ?.ToString()
                           ?? Environment.OSVersion.VersionString;

                    // Appends the bitness, so a caption "Windows 10 Pro" on a 64-bit OS becomes
                    // "Windows 10 Pro 64-bit".
                    OSName = $"{OSName} {(Environment.Is64BitOperatingSystem ? 64 : 32)}-bit";
                }

                DotNetVersion = Environment.Version.ToString();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            // An edition change refreshes Product and Edition on this instance; LicenseExpiryDate
            // is static, so it is announced through the static event instead.
            _editionService.EditionChanged += (s, e) =>
                                              {
                                                  OnPropertyChanged(nameof(Product));
                                                  OnPropertyChanged(nameof(Edition));
                                                  StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(LicenseExpiryDate)));
                                              };

            // Read once here, so later changes in the update service are not reflected.
            CanUpdate = _updateService.CanAutoUpdate;

            InitializeComponent();

            // get all storyboards
            _animationStoryboards = new List<Storyboard>();
            // Only Storyboard resources are kept; this must run after InitializeComponent so the
            // XAML resources exist.
            foreach (var res in Resources.Values)
            {
                var animation = res as Storyboard;
                if (animation != null)
                {
                    _animationStoryboards.Add(animation);
                }
            }

            _nrAnimations = _animationStoryboards.Count;
            _animationRunning = false;

            OnPropertyChanged(nameof(UpdateChannel));
        }

        #endregion

        #region Properties

        public string Version { get; private set; }

        public string DeviceId { get; private set; }

        public string Copyright { get; private set; }

        public string Built { get; private set; }

        public string OSName { get; private set; }

        public string DotNetVersion { get; private set; }

        /// <summary>
        /// Returns null when not activated and "Expires today" when DaysLeft is zero or less.
        /// Otherwise it shows one unit capped at weeks, so 10 days gives "Expires in 1 week".
        /// </summary>
        public static string LicenseExpiryDate =>
            License.Activated ?
            License.DaysLeft <= 0 ?
            "Expires today" :
            "Expires in " + TimeSpan.FromDays(License.DaysLeft).Humanize(1, maxUnit: Humanizer.Localisation.TimeUnit.Week) :
            null;

        /// <summary>
        /// Prefixes "20" to the version, so a version "19.10" shows as "Studio 2019.10".
        /// </summary>
        public string Product => $"Studio 20{Version}";
        public string Edition => $"{_editionService?.Edition} Edition";
        public bool CanUpdate { get; private set; }

        /// <summary>
        /// Has no backing field; it reads and writes the update service directly.
        /// </summary>
        public UpdateChannel UpdateChannel
        {
            get => _updateService.CurrentChannel;
            set
            {
                // Only a real change stores the channel, notifies bindings and starts
                // AutoUpdateAsync without awaiting it. Clicking the channel that is already
                // current therefore does nothing.
                if (value != _updateService.CurrentChannel)
                {
                    _updateService.CurrentChannel = value;
                    OnPropertyChanged(nameof(UpdateChannel));
                    _updateService.AutoUpdateAsync();
                }
            }
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Static because LicenseExpiryDate is static; subscribers receive a null sender.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

        #endregion

        #region Methods

        private void LogoContentControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!_animationRunning || _nrAnimations == 0)
            {
                try
                {
                    _animationRunning = true;

                    // Gives an index from 0 to _nrAnimations - 1.
                    var index = _random.Next() % _nrAnimations;
                    var animation = _animationStoryboards[index];

                    // The wipe animation needs the blue rectangle visible; Storyboard_Completed
                    // hides it again.
                    if (animation.Name == "WipeStoryboard")
                    {
                        BlueLogoRectangle.Visibility = Visibility.Visible;
                    }

                    if (animation.Name == "ExpandAndRotateStoryboard")
                    {
                        // Each axis of the origin is 0.0 to 0.9 in steps of 0.1, so the pivot
                        // changes from run to run.
                        ExpandAndRotateRectangleLogo.RenderTransformOrigin = new Point(((_random.Next() % 10) / 10.0), ((_random.Next() % 10) / 10.0));
                    }

                    _animationStoryboards[index].Begin();
                }
                catch
                {
                    // If starting fails, the flag is cleared so the next double-click can try
                    // again.
                    _animationRunning = false;
                }
            }
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            // Clearing the flag lets the next double-click start an animation, and the rectangle
            // shown for the wipe is hidden again.
            _animationRunning = false;
            if (BlueLogoRectangle.Visibility == Visibility.Visible)
            {
                BlueLogoRectangle.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Goes through the UpdateChannel setter so its change check, notification and auto-update
        /// apply.
        /// </summary>
        private void TextBlockStable_MouseDown(object sender, MouseButtonEventArgs e) => UpdateChannel = UpdateChannel.Stable;

        private void TextBlockBeta_MouseDown(object sender, MouseButtonEventArgs e) => UpdateChannel = UpdateChannel.Beta;

        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #endregion
    }
}
