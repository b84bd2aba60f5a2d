// Stands in for Actipro's shared WPF library (ActiproSoftware.Shared.Wpf, not served): licence
// registration (nothing to register), the current theme name, resource locations and the recent
// document list, which is kept and serialized as XML.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace ActiproSoftware.Products
{
    public static class ActiproLicenseManager
    {
        /// <summary>
        /// The body is empty in this stub and both arguments are ignored, unlike Actipro, which
        /// registers the licence.
        /// </summary>
        public static void RegisterLicense(string licensee, string licenseKey)
        {
        }
    }
}

namespace ActiproSoftware.Windows
{
    public static class ResourceHelper
    {
        public static Uri GetLocationUri(Assembly assembly, string path) =>
            new Uri($"pack://application:,,,/{assembly.GetName().Name};component/{path}", UriKind.Absolute);
    }
}

namespace ActiproSoftware.Windows.Controls
{
    internal static class Namespace
    {
    }
}

namespace ActiproSoftware.Windows.Themes
{
    public enum ThemeName { Generic, Aero, Luna, Office2010Blue, Metro, MetroLight, MetroDark, VisualStudio2013, HighContrastBlack, HighContrastWhite }

    /// <summary>The catalog of the shared themes; its assembly holds their resources.</summary>
    public class SharedThemeCatalog
    {
    }

    public static class ThemeManager
    {
        public static bool AreNativeThemesEnabled { get; set; }
        /// <summary>
        /// This is a plain string in this stub, so setting it loads no theme resources, unlike
        /// Actipro's ThemeManager, which switches the application's theme.
        /// </summary>
        public static string CurrentTheme { get; set; } = ThemeName.Generic.ToString();
    }
}

namespace ActiproSoftware.Windows.DocumentManagement
{
    public class DocumentReference
    {
        public DocumentReference(Uri location) => Location = location;

        public Uri Location { get; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsPinned { get; set; }
        public DateTime LastOpenedDateTime { get; set; }
        public System.Windows.Media.ImageSource ImageSourceLarge { get; set; }
        public System.Windows.Media.ImageSource ImageSourceSmall { get; set; }
    }

    /// <summary>The most recently opened documents, newest first, at most MaxDocumentCount shown.</summary>
    public class RecentDocumentManager
    {
        public ObservableCollection<DocumentReference> Documents { get; } = new ObservableCollection<DocumentReference>();

        public ObservableCollection<DocumentReference> FilteredDocuments { get; } = new ObservableCollection<DocumentReference>();

        public int MaxDocumentCount { get; set; } = 10;

        public void RebindFilteredDocuments()
        {
            FilteredDocuments.Clear();
            foreach (var document in Documents.OrderByDescending(d => d.IsPinned).ThenByDescending(d => d.LastOpenedDateTime).Take(MaxDocumentCount))
                FilteredDocuments.Add(document);
        }

        public string Serialize() =>
            new XElement("RecentDocuments", Documents.Select(d => new XElement("Document",
                new XAttribute("Location", d.Location.OriginalString),
                new XAttribute("Name", d.Name ?? ""),
                new XAttribute("Description", d.Description ?? ""),
                new XAttribute("IsPinned", d.IsPinned),
                new XAttribute("LastOpened", d.LastOpenedDateTime.ToString("o"))))).ToString();

        public void Deserialize(string data)
        {
            Documents.Clear();
            foreach (var element in XElement.Parse(data).Elements("Document"))
                Documents.Add(new DocumentReference(new Uri((string)element.Attribute("Location"), UriKind.RelativeOrAbsolute))
                {
                    Name = (string)element.Attribute("Name"),
                    Description = (string)element.Attribute("Description"),
                    IsPinned = (bool)element.Attribute("IsPinned"),
                    LastOpenedDateTime = DateTime.Parse((string)element.Attribute("LastOpened"), null, System.Globalization.DateTimeStyles.RoundtripKind)
                });
            RebindFilteredDocuments();
        }
    }
}
