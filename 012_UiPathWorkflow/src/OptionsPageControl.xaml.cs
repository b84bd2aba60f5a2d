/*
 * A WPF user control for the options page that only loads its XAML and offers a PropertyChanged
 * event. OnPropertyChanged raises it for a named property and does nothing when no handler is
 * attached.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for OptionsPageControl.xaml
    /// </summary>
    public partial class OptionsPageControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public OptionsPageControl()
        {
            InitializeComponent();
        }
    }
}
