// Stands in for Actipro's wizard control (ActiproSoftware.Wizard.Wpf, not served): pages in order,
// the selected page, moving to the next one, and the page's Selected event.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Wizard
{
    public class WizardSelectedPageChangeEventArgs : RoutedEventArgs
    {
        public WizardSelectedPageChangeEventArgs(RoutedEvent routedEvent, WizardPage oldSelectedPage, WizardPage newSelectedPage)
            : base(routedEvent)
        {
            OldSelectedPage = oldSelectedPage;
            NewSelectedPage = newSelectedPage;
        }

        public WizardPage OldSelectedPage { get; }
        public WizardPage NewSelectedPage { get; }
    }

    public delegate void WizardSelectedPageChangeEventHandler(object sender, WizardSelectedPageChangeEventArgs e);

    public class WizardPage : ContentControl
    {
        public static readonly RoutedEvent SelectedEvent = EventManager.RegisterRoutedEvent(
            "Selected", RoutingStrategy.Bubble, typeof(WizardSelectedPageChangeEventHandler), typeof(WizardPage));

        public event WizardSelectedPageChangeEventHandler Selected
        {
            add => AddHandler(SelectedEvent, value);
            remove => RemoveHandler(SelectedEvent, value);
        }

        public string Caption { get; set; }
        public string Description { get; set; }
        public WizardPage NextPage { get; set; }
    }

    public class Wizard : ItemsControl
    {
        private WizardPage _selectedPage;

        public WizardPage SelectedPage
        {
            get => _selectedPage ?? Items.OfType<WizardPage>().FirstOrDefault();
            set
            {
                var old = SelectedPage;
                _selectedPage = value;
                value?.RaiseEvent(new WizardSelectedPageChangeEventArgs(WizardPage.SelectedEvent, old, value));
            }
        }

        /// <summary>The page's NextPage when set, else the page after it.</summary>
        public void GoToNextPage()
        {
            var current = SelectedPage;
            var pages = Items.OfType<WizardPage>().ToList();
            var next = current?.NextPage ?? pages.SkipWhile(p => p != current).Skip(1).FirstOrDefault();
            if (next != null)
                SelectedPage = next;
        }
    }
}
