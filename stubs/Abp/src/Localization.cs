// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Localization, named sources of texts (a .resx
// ResourceManager or a dictionary) looked up in the current UI culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using Abp.Dependency;
using Abp.Localization.Sources;

namespace Abp.Localization
{
    public interface ILocalizableString
    {
        string Localize(ILocalizationContext context);
        string Localize(ILocalizationContext context, CultureInfo culture);
    }

    public interface ILocalizationContext
    {
        ILocalizationManager LocalizationManager { get; }
    }

    public class LocalizationContext : ILocalizationContext
    {
        public ILocalizationManager LocalizationManager { get; }
        public LocalizationContext(ILocalizationManager localizationManager) { LocalizationManager = localizationManager; }
    }

    [Serializable]
    public class LocalizableString : ILocalizableString
    {
        public virtual string SourceName { get; private set; }
        public virtual string Name { get; private set; }
        public LocalizableString(string name, string sourceName) { Name = name; SourceName = sourceName; }
        public string Localize(ILocalizationContext context) => context.LocalizationManager.GetString(SourceName, Name);
        public string Localize(ILocalizationContext context, CultureInfo culture) => context.LocalizationManager.GetString(SourceName, Name, culture);
        public override string ToString() => $"[LocalizableString: {Name}, {SourceName}]";
    }

    [Serializable]
    public class FixedLocalizableString : ILocalizableString
    {
        public virtual string Value { get; private set; }
        public FixedLocalizableString(string value) { Value = value; }
        public string Localize(ILocalizationContext context) => Value;
        public string Localize(ILocalizationContext context, CultureInfo culture) => Value;
        public override string ToString() => Value;
    }

    public class LanguageInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Icon { get; set; }
        public bool IsDefault { get; set; }
        public bool IsDisabled { get; set; }
        public LanguageInfo(string name, string displayName, string icon = null, bool isDefault = false, bool isDisabled = false)
        { Name = name; DisplayName = displayName; Icon = icon; IsDefault = isDefault; IsDisabled = isDisabled; }
    }

    public interface ILocalizationConfiguration
    {
        IList<LanguageInfo> Languages { get; }
        ILocalizationSourceList Sources { get; }
        bool IsEnabled { get; set; }
        bool ReturnGivenTextIfNotFound { get; set; }
        bool WrapGivenTextIfNotFound { get; set; }
    }

    public interface ILocalizationSourceList : IList<ILocalizationSource> { }
    internal class LocalizationSourceList : List<ILocalizationSource>, ILocalizationSourceList { }

    internal class LocalizationConfiguration : ILocalizationConfiguration
    {
        public IList<LanguageInfo> Languages { get; } = new List<LanguageInfo>();
        public ILocalizationSourceList Sources { get; } = new LocalizationSourceList();
        public bool IsEnabled { get; set; } = true;
        public bool ReturnGivenTextIfNotFound { get; set; } = true;
        public bool WrapGivenTextIfNotFound { get; set; } = true;
    }

    public interface ILocalizationManager
    {
        LanguageInfo CurrentLanguage { get; }
        IReadOnlyList<LanguageInfo> GetAllLanguages();
        ILocalizationSource GetSource(string name);
        IReadOnlyList<ILocalizationSource> GetAllSources();
    }

    public class LocalizationManager : ILocalizationManager, ISingletonDependency
    {
        private readonly ILocalizationConfiguration _configuration;
        private readonly Dictionary<string, ILocalizationSource> _sources = new Dictionary<string, ILocalizationSource>();

        public LocalizationManager(ILocalizationConfiguration configuration) { _configuration = configuration; }

        public LanguageInfo CurrentLanguage
            => _configuration.Languages.FirstOrDefault(l => l.Name == CultureInfo.CurrentUICulture.Name)
               ?? _configuration.Languages.FirstOrDefault(l => l.IsDefault)
               ?? new LanguageInfo(CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentUICulture.DisplayName);

        public void Initialize()
        {
            foreach (var source in _configuration.Sources)
            {
                if (_sources.ContainsKey(source.Name)) throw new AbpException("There are more than one source with name: " + source.Name + "! Source name must be unique!");
                _sources[source.Name] = source;
                source.Initialize(_configuration);
            }
        }

        public IReadOnlyList<LanguageInfo> GetAllLanguages() => _configuration.Languages.ToList().AsReadOnly();

        public ILocalizationSource GetSource(string name)
        {
            if (!_configuration.IsEnabled) return NullLocalizationSource.Instance;
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (_sources.TryGetValue(name, out var source)) return source;
            throw new AbpException("Can not find a source with name: " + name);
        }

        public IReadOnlyList<ILocalizationSource> GetAllSources() => _sources.Values.ToList().AsReadOnly();
    }

    public class NullLocalizationManager : ILocalizationManager
    {
        public static NullLocalizationManager Instance { get; } = new NullLocalizationManager();
        public LanguageInfo CurrentLanguage => new LanguageInfo(CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentUICulture.DisplayName);
        public IReadOnlyList<LanguageInfo> GetAllLanguages() => new List<LanguageInfo>().AsReadOnly();
        public ILocalizationSource GetSource(string name) => NullLocalizationSource.Instance;
        public IReadOnlyList<ILocalizationSource> GetAllSources() => new List<ILocalizationSource>().AsReadOnly();
    }

    public static class LocalizationManagerExtensions
    {
        public static string GetString(this ILocalizationManager localizationManager, string sourceName, string name)
            => localizationManager.GetSource(sourceName).GetString(name);

        public static string GetString(this ILocalizationManager localizationManager, string sourceName, string name, CultureInfo culture)
            => localizationManager.GetSource(sourceName).GetString(name, culture);

        public static string GetString(this ILocalizationManager localizationManager, LocalizableString localizableString)
            => localizationManager.GetString(localizableString.SourceName, localizableString.Name);
    }

    public static class L
    {
        public static string Localize(string name, string sourceName) => IocManager.Instance.Resolve<ILocalizationManager>().GetString(sourceName, name);
    }
}

namespace Abp.Localization.Sources
{
    public interface ILocalizationSource
    {
        string Name { get; }
        void Initialize(ILocalizationConfiguration configuration);
        string GetString(string name);
        string GetString(string name, CultureInfo culture);
        string GetStringOrNull(string name, bool tryDefaults = true);
        string GetStringOrNull(string name, CultureInfo culture, bool tryDefaults = true);
    }

    public static class LocalizationSourceExtensions
    {
        public static string GetString(this ILocalizationSource source, string name, params object[] args) => string.Format(source.GetString(name), args);
        public static string GetString(this ILocalizationSource source, string name, CultureInfo culture, params object[] args) => string.Format(source.GetString(name, culture), args);
    }

    internal static class LocalizationSourceHelper
    {
        /// <summary>
        /// Unlike the library's helper, this writes no warning log and leaves the name as given. A
        /// null configuration, as for a source whose Initialize was never called, counts as
        /// return-and-wrap, so a missing "Title" gives "[Title]".
        /// </summary>
        public static string ReturnGivenNameOrThrowException(ILocalizationConfiguration configuration, string sourceName, string name)
        {
            if (configuration == null || configuration.ReturnGivenTextIfNotFound)
                return configuration == null || configuration.WrapGivenTextIfNotFound ? $"[{name}]" : name;
            throw new AbpException($"Can not find '{name}' in localization source '{sourceName}'!");
        }
    }

    /// <summary>Texts from a .resx through its ResourceManager.</summary>
    public class ResourceFileLocalizationSource : ILocalizationSource
    {
        public string Name { get; }
        public ResourceManager ResourceManager { get; }
        private ILocalizationConfiguration _configuration;

        public ResourceFileLocalizationSource(string name, ResourceManager resourceManager) { Name = name; ResourceManager = resourceManager; }

        public virtual void Initialize(ILocalizationConfiguration configuration) => _configuration = configuration;
        public virtual string GetString(string name) => GetString(name, CultureInfo.CurrentUICulture);
        public virtual string GetString(string name, CultureInfo culture)
            => GetStringOrNull(name, culture) ?? LocalizationSourceHelper.ReturnGivenNameOrThrowException(_configuration, Name, name);
        public string GetStringOrNull(string name, bool tryDefaults = true) => GetStringOrNull(name, CultureInfo.CurrentUICulture, tryDefaults);
        public string GetStringOrNull(string name, CultureInfo culture, bool tryDefaults = true) => ResourceManager.GetString(name, culture);
    }

    /// <summary>Texts held in memory per culture name.</summary>
    public class DictionaryBasedLocalizationSource : ILocalizationSource
    {
        public string Name { get; }
        private readonly Dictionary<string, Dictionary<string, string>> _dictionaries;
        private ILocalizationConfiguration _configuration;

        /// <summary>
        /// Takes the texts as a ready map from culture name to key/text pairs, whereas the
        /// library's dictionary-based source takes a dictionary provider and loads the texts in
        /// Initialize.
        /// </summary>
        public DictionaryBasedLocalizationSource(string name, Dictionary<string, Dictionary<string, string>> dictionaries) { Name = name; _dictionaries = dictionaries; }

        public void Initialize(ILocalizationConfiguration configuration) => _configuration = configuration;
        public string GetString(string name) => GetString(name, CultureInfo.CurrentUICulture);
        public string GetString(string name, CultureInfo culture)
            => GetStringOrNull(name, culture) ?? LocalizationSourceHelper.ReturnGivenNameOrThrowException(_configuration, Name, name);
        public string GetStringOrNull(string name, bool tryDefaults = true) => GetStringOrNull(name, CultureInfo.CurrentUICulture, tryDefaults);

        public string GetStringOrNull(string name, CultureInfo culture, bool tryDefaults = true)
        {
            if (_dictionaries.TryGetValue(culture.Name, out var d) && d.TryGetValue(name, out var value)) return value;
            if (!tryDefaults) return null;
            if (culture.Parent != null && _dictionaries.TryGetValue(culture.Parent.Name, out d) && d.TryGetValue(name, out value)) return value;
            // The last fallback is whichever dictionary the Dictionary enumerates first, whereas
            // the library's source falls back to the dictionary marked as default.
            var defaultDictionary = _dictionaries.FirstOrDefault().Value;
            return defaultDictionary != null && defaultDictionary.TryGetValue(name, out value) ? value : null;
        }
    }

    public class NullLocalizationSource : ILocalizationSource
    {
        public static NullLocalizationSource Instance { get; } = new NullLocalizationSource();
        public string Name => null;
        public void Initialize(ILocalizationConfiguration configuration) { }
        public string GetString(string name) => name;
        public string GetString(string name, CultureInfo culture) => name;
        public string GetStringOrNull(string name, bool tryDefaults = true) => null;
        public string GetStringOrNull(string name, CultureInfo culture, bool tryDefaults = true) => null;
    }
}
