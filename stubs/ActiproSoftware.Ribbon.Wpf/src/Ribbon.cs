// Stands in for Actipro's ribbon (ActiproSoftware.Ribbon.Wpf, not served): the ribbon, its window,
// tabs, buttons and backstage are plain WPF controls here.
using System.Windows;
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Ribbon
{
    public class Ribbon : ItemsControl
    {
        /// <summary>
        /// This is a plain property in this stub, so setting it shows no other tab, unlike
        /// Actipro's ribbon, which selects that tab.
        /// </summary>
        public Controls.Tab SelectedTab { get; set; }
    }

    public class RibbonWindow : Window
    {
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Controls
{
    public class Button : System.Windows.Controls.Button
    {
        public string Label { get; set; }
    }

    public class PopupButton : System.Windows.Controls.Button
    {
        public string Label { get; set; }
        public bool IsPopupOpen { get; set; }
    }

    public class Tab : HeaderedItemsControl
    {
        public string Label { get; set; }
    }

    public class Backstage : ItemsControl
    {
        public bool IsOpen { get; set; }
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Input
{
    public interface ICheckableCommandParameter
    {
        bool? IsChecked { get; set; }
        object Tag { get; set; }
        bool Handled { get; set; }
    }

    public class CheckableCommandParameter : ICheckableCommandParameter
    {
        public bool? IsChecked { get; set; }
        public object Tag { get; set; }
        public bool Handled { get; set; }
    }
}
