// Stands in for Actipro's ribbon controls (ActiproSoftware.Ribbon.Wpf, not served): its text box
// is a plain WPF text box here.
namespace ActiproSoftware.Windows.Controls.Ribbon.Controls
{
    public class TextBox : System.Windows.Controls.TextBox
    {
    }
}
