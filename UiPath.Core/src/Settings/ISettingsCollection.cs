using System.Collections.Generic;

namespace UiPath.Core.Settings
{
    /// <summary>
    /// A named group of settings (those robots receive, those clients see, the sensitive ones...).
    /// </summary>
    public interface ISettingsCollection
    {
        bool Contains(string settingName);

        IEnumerable<string> GetKeys();
    }
}
