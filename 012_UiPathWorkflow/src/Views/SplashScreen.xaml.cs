/*
 * Splash window built on a Catel DataWindow in custom mode. Once its busy indicator unloads, the
 * handler detaches itself, removes the indicator from the main grid and drops the reference.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Catel.Windows;

namespace UiPath.Workflow.Views
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen
    {
        public SplashScreen()
            : base(DataWindowMode.Custom, null, DataWindowDefaultButton.OK, true, InfoBarMessageControlGenerationMode.Inline)
        {
            InitializeComponent();

            // To automatically remove Busy Indicator 
            BusyIndicator.Unloaded += BusyIndicator_Unloaded;
        }

        private void BusyIndicator_Unloaded(object sender, RoutedEventArgs e)
        {
            // The field is set to null after the first run, so any later call returns here.
            if (BusyIndicator == null)
            {
                return;
            }

            // Detaches first so the handler cannot act again, then removes the indicator from the
            // layout.
            BusyIndicator.Unloaded -= BusyIndicator_Unloaded;
            MainGrid.Children.Remove(BusyIndicator);
            BusyIndicator = null;
        }
    }
}
