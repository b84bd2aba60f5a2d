/*
 * Settings map whose keys match regardless of case under the invariant culture, so "abc" and "ABC"
 * name one entry. Merging copies entries in, with incoming values overwriting existing ones, and
 * typed reads convert stored values on demand.
 */
using System.Diagnostics;
using System.Collections.Generic;

namespace UiPath.Models
{
    public class SettingsDictionary : Dictionary<string, object>
    {
        public SettingsDictionary() : base(System.StringComparer.InvariantCultureIgnoreCase)
        {
        }

        public SettingsDictionary(IDictionary<string, object> dict) : this()
        {
            if (dict != null)
            {
                MergeWith(dict);
            }
        }

        public void MergeWith(IDictionary<string, object> newDict)
        {
            if (newDict == null)
            {
                return;
            }

            foreach(var item in newDict)
            {
                this[item.Key] = item.Value;
            }
        }

        public T GetOrDefault<T>(ExecSetting key, T defValue)
        {
            if (TryGetValue(key.ToString(), out var setting))
            {
                try
                {
                    // A stored string "true" read as bool comes back as true; a value ChangeType
                    // cannot convert is logged as a warning and the default is returned.
                    return (T) System.Convert.ChangeType(setting, typeof(T));
                }
                catch(System.Exception ex)
                {
                    Trace.TraceWarning($"KnownSettingsExtensions.GetOrDefault: {ex}");
                }
            }

            return defValue;
        }
    }
}
