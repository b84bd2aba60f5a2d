// Stands in for the XAML namespace of Catel.MVVM (its controls and windows).
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.catelproject.com", "Catel.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.catelproject.com", "Catel.Windows")]
