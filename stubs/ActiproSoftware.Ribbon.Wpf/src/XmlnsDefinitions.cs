// Stands in for the XAML namespace of Actipro's ribbon assembly (ActiproSoftware.Ribbon.Wpf).
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/ribbon", "ActiproSoftware.Windows.Controls.Ribbon.Controls")]
