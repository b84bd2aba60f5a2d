namespace UiPath.Workflow.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.3.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public string DefaultDirectory {
            get {
                return ((string)(this["DefaultDirectory"]));
            }
            set {
                this["DefaultDirectory"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Maximized")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public global::System.Windows.WindowState AppWindowState {
            get {
                return ((global::System.Windows.WindowState)(this["AppWindowState"]));
            }
            set {
                this["AppWindowState"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30000")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public int AutoSaveInterval {
            get {
                return ((int)(this["AutoSaveInterval"]));
            }
            set {
                this["AutoSaveInterval"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public string RecentProjects {
            get {
                return ((string)(this["RecentProjects"]));
            }
            set {
                this["RecentProjects"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public global::System.Collections.Specialized.StringCollection LibraryDirectories {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["LibraryDirectories"]));
            }
            set {
                this["LibraryDirectories"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public bool ShowRecentActivities {
            get {
                return ((bool)(this["ShowRecentActivities"]));
            }
            set {
                this["ShowRecentActivities"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public bool ShowFavoriteActivities {
            get {
                return ((bool)(this["ShowFavoriteActivities"]));
            }
            set {
                this["ShowFavoriteActivities"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public bool ShowAvailableActivities {
            get {
                return ((bool)(this["ShowAvailableActivities"]));
            }
            set {
                this["ShowAvailableActivities"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public bool ShowCompatibilityActivities {
            get {
                return ((bool)(this["ShowCompatibilityActivities"]));
            }
            set {
                this["ShowCompatibilityActivities"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30000")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public int PublishProjectTimeout {
            get {
                return ((int)(this["PublishProjectTimeout"]));
            }
            set {
                this["PublishProjectTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public bool AutoUpdatePackages {
            get {
                return ((bool)(this["AutoUpdatePackages"]));
            }
            set {
                this["AutoUpdatePackages"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Stable")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public global::UiPath.Workflow.UpdateChannel UpdateChannel {
            get {
                return ((global::UiPath.Workflow.UpdateChannel)(this["UpdateChannel"]));
            }
            set {
                this["UpdateChannel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public string NewProjectPath {
            get {
                return ((string)(this["NewProjectPath"]));
            }
            set {
                this["NewProjectPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public bool UseSelectorEditor {
            get {
                return ((bool)(this["UseSelectorEditor"]));
            }
            set {
                this["UseSelectorEditor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("External")]
        [global::System.Configuration.SettingsProvider(typeof(Configuration.UserSettingsProvider))]
        public global::UiPath.Workflow.LicenseProvider LicenseProvider {
            get {
                return ((global::UiPath.Workflow.LicenseProvider)(this["LicenseProvider"]));
            }
            set {
                this["LicenseProvider"] = value;
            }
        }
    }
}
