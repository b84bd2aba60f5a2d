/*
 * Holds the robot's settings as JSON-serialized properties and handles the messages that read and
 * change them. RobotSettings loads its file once in Initialize and rewrites the whole file on each
 * SetSettingValue; both steps hold _sync. A SettingsName value is resolved to a property through
 * reflection. SettingsHandler, registered with the dispatcher, passes get and set messages to the
 * settings, first checking the caller's admin right when the settings object is a RobotSettings in
 * secure mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UiPath.Configuration;
using UiPath.Models;
using UiPath.Service.Core;
using static UiPath.Service.Messages.Remote;

namespace UiPath.Service.Settings
{
    /// <summary>
    /// The robot settings, kept as JSON in the file MachineConfiguration.RobotSettings names and
    /// written back on every change.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RobotSettings : IRobotReadWriteSettings
    {
        private readonly string _path;
        /// <summary>
        /// Serializes loading and saving; GetSettingValue reads without it.
        /// </summary>
        private readonly object _sync = new object();

        public RobotSettings() : this(MachineConfiguration.RobotSettings)
        {
        }

        public RobotSettings(string path)
        {
            _path = path;
        }

        [JsonProperty, SettingRights]
        public string NuGetApiKey { get; set; }
        /// <summary>
        /// The processes feed; a folder beside the settings until set.
        /// </summary>
        [JsonProperty, SettingRights]
        public string NuGetServerUrl { get; set; } = Path.Combine(MachineConfiguration.ProductFolder, "Packages");
        [JsonProperty, SettingRights]
        public string ActivitiesFeed { get; set; }
        [JsonProperty, SettingRights]
        public string UiPathServerUrl { get; set; }
        [JsonProperty, SettingRights]
        public string TracingLevel { get; set; } = "Information";
        [JsonProperty]
        public bool LowLevelTracing { get; set; }
        [JsonProperty, SettingRights(true, true)]
        public string RobotKey { get; set; }
        [JsonProperty]
        public bool LoginToConsole { get; set; } = true;
        [JsonProperty]
        public int ResolutionWidth { get; set; }
        [JsonProperty]
        public int ResolutionHeight { get; set; }
        [JsonProperty]
        public int ResolutionDepth { get; set; }
        [JsonProperty, SettingRights(true, true)]
        public string ConnectionString { get; set; }

        /// <summary>
        /// When secure, reading or writing a setting marked with SettingRights asks for an
        /// administrator.
        /// </summary>
        public bool Secure { get; private set; }

        /// <summary>
        /// Secure has no JsonProperty, so it is never saved and starts false on every run until set
        /// here.
        /// </summary>
        public void SetSecure(bool secure) => Secure = secure;

        /// <summary>
        /// Only these six settings are handed to executions, keyed by their property names.
        /// </summary>
        public Dictionary<string, object> GetExecutionSettings() => new Dictionary<string, object>
        {
            { nameof(TracingLevel), TracingLevel },
            { nameof(LowLevelTracing), LowLevelTracing },
            { nameof(LoginToConsole), LoginToConsole },
            { nameof(ResolutionWidth), ResolutionWidth },
            { nameof(ResolutionHeight), ResolutionHeight },
            { nameof(ResolutionDepth), ResolutionDepth },
        };

        /// <summary>
        /// Loads the file; a missing or unreadable file leaves the defaults.
        /// </summary>
        public void Initialize()
        {
            lock (_sync)
            {
                try
                {
                    // A missing file is not an error, and the property initializers stay in
                    // effect.
                    if (File.Exists(_path))
                    {
                        // A setting left empty in the file keeps its default.
                        JsonConvert.PopulateObject(File.ReadAllText(_path), this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors are caught here too; a file that fails partway may leave some
                    // values already populated.
                    Trace.TraceWarning($"Robot settings not read from {_path}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reads through reflection without the lock; an unknown name throws NotSupportedException
        /// from GetProperty.
        /// </summary>
        public object GetSettingValue(SettingsName settingName) => GetProperty(settingName).GetValue(this);

        public void SetSettingValue(SettingsName settingName, object value)
        {
            var prop = GetProperty(settingName);
            var type = prop.PropertyType;
            lock (_sync)
            {
                // A value of another type is converted; for example the string "1024" for
                // ResolutionWidth becomes the int 1024. A conversion that fails throws before
                // anything is written.
                prop.SetValue(this, value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
                // The folder is created on the first save; a bare file name has no directory part
                // and needs none.
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // The whole object is rewritten, with every JsonProperty member, not only the one
                // that changed.
                File.WriteAllText(_path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        /// <summary>
        /// ServerUrl and ServerNugetUrl are the older names of UiPathServerUrl and NuGetServerUrl.
        /// </summary>
        private System.Reflection.PropertyInfo GetProperty(SettingsName settingName)
        {
            // For example, SettingsName.ServerUrl resolves to UiPathServerUrl; any other value
            // must match a public property name exactly.
            var name = settingName == SettingsName.ServerUrl ? nameof(UiPathServerUrl)
                : settingName == SettingsName.ServerNugetUrl ? nameof(NuGetServerUrl)
                : settingName.ToString();
            return GetType().GetProperty(name) ?? throw new NotSupportedException($"Unknown setting {settingName}");
        }
    }

    /// <summary>
    /// Answers the get and set setting messages, checking the caller's rights where the setting
    /// asks for them.
    /// </summary>
    internal class SettingsHandler : BaseHandlerImpl
    {
        private readonly IRobotReadWriteSettings _settings;

        public SettingsHandler(IMessageDispatcher dispatcher, IRobotReadWriteSettings settings)
        {
            _settings = settings;
            // Registration routes the two setting messages here.
            dispatcher.RegisterHandler(this);
        }

        private Task OnGetSetting(IMessage message, CancellationToken ct)
        {
            var msg = (GetSettingValueMsg)message;
            // Rights are checked only for a RobotSettings in secure mode; any other settings
            // implementation skips the check.
            if ((_settings as RobotSettings)?.Secure == true)
            {
                // false marks a read and true below marks a write; the value is read only after
                // this call returns.
                SettingRightsImpl.CheckSettingAdminRight(msg.Value, false, msg.Identity);
            }
            msg.Response = _settings.GetSettingValue(msg.Value);
            return Task.FromResult(0);
        }

        private Task OnSetSetting(IMessage message, CancellationToken ct)
        {
            var msg = (SetSettingValueMsg)message;
            if ((_settings as RobotSettings)?.Secure == true)
            {
                SettingRightsImpl.CheckSettingAdminRight(msg.Value.Key, true, msg.Identity);
            }
            // Goes through SetSettingValue, so the change is saved to the file at once; the trace
            // names the key but not the value.
            _settings.SetSettingValue(msg.Value.Key, msg.Value.Value);
            Trace.TraceInformation($"Setting {msg.Value.Key} changed");
            return Task.FromResult(0);
        }

        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
        {
            routingTable.Add(typeof(GetSettingValueMsg), OnGetSetting);
            routingTable.Add(typeof(SetSettingValueMsg), OnSetSetting);
        }
    }
}
