// Stands in for Actipro's docking library (ActiproSoftware.Docking.Wpf, not served): a dock site
// holding documents and tool windows as plain content controls; a container's state changes
// between docked and auto-hidden; the layout is saved as the list of window names and states.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace ActiproSoftware.Windows.Controls.Docking
{
    public enum DockingWindowState { Docked, Document, AutoHide, Floating }

    public abstract class DockingWindow : ContentControl
    {
        public bool IsOpen { get; private set; } = true;

        public ToolWindowContainer ParentContainer { get; internal set; }

        public DockingWindowState State => ParentContainer?.State ?? (this is DocumentWindow ? DockingWindowState.Document : DockingWindowState.Docked);

        public void Open() => IsOpen = true;

        /// <summary>
        /// Close only clears IsOpen in this stub, and the window stays in its container, unlike
        /// Actipro, where closing takes the window out of the layout.
        /// </summary>
        public void Close() => IsOpen = false;

        public void Activate() => Activate(true);

        public void Activate(bool focus)
        {
            IsOpen = true;
            if (focus)
                Focus();
        }
    }

    public class DocumentWindow : DockingWindow
    {
    }

    public class ToolWindow : DockingWindow
    {
        public void AutoHide() => ParentContainer?.SetState(DockingWindowState.AutoHide);

        public void Dock() => ParentContainer?.SetState(DockingWindowState.Docked);
    }

    public class ToolWindowContainer : ItemsControl
    {
        private ToolWindow _selectedWindow;

        public ToolWindowContainer()
        {
            ToggleAutoHideCommand = new ToggleCommand(this);
        }

        public DockingWindowState State { get; private set; } = DockingWindowState.Docked;

        public ICommand ToggleAutoHideCommand { get; }

        public ToolWindow SelectedWindow
        {
            get => _selectedWindow ?? Items.OfType<ToolWindow>().FirstOrDefault();
            set => _selectedWindow = value;
        }

        public void Dock() => SetState(DockingWindowState.Docked);

        internal void SetState(DockingWindowState state) => State = state;

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            foreach (var window in Items.OfType<ToolWindow>())
                window.ParentContainer = this;
        }

        private class ToggleCommand : ICommand
        {
            private readonly ToolWindowContainer _container;
            public ToggleCommand(ToolWindowContainer container) => _container = container;
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) =>
                _container.SetState(_container.State == DockingWindowState.AutoHide ? DockingWindowState.Docked : DockingWindowState.AutoHide);
        }
    }

    public class DockSite : ItemsControl
    {
        public ObservableCollection<DocumentWindow> Documents { get; } = new ObservableCollection<DocumentWindow>();

        public IEnumerable<ToolWindow> ToolWindows =>
            Items.OfType<ToolWindowContainer>().SelectMany(c => c.Items.OfType<ToolWindow>()).Concat(Items.OfType<ToolWindow>());
    }

    public class DockingWindowEventArgs : EventArgs
    {
        public DockingWindowEventArgs(DockingWindow window) => Window = window;

        public DockingWindow Window { get; }
    }

    public class DockingWindowsEventArgs : CancelEventArgs
    {
        public DockingWindowsEventArgs(IEnumerable<DockingWindow> windows) => Windows = windows.ToList();

        public IList<DockingWindow> Windows { get; }
    }
}

namespace ActiproSoftware.Windows.Controls.Docking.Serialization
{
    public enum DockSiteSerializationBehavior { All, ToolWindowsOnly }

    public enum DockingWindowDeserializationBehavior { Discard, AutoCreate, LazyLoad }

    /// <summary>Saves each tool window's name and its container's state; loading restores the states.</summary>
    public class DockSiteLayoutSerializer
    {
        /// <summary>
        /// This stub's save and load ignore both behavior settings: saving always writes every tool
        /// window, and loading skips any saved name it cannot find. Actipro's serializer follows
        /// these settings.
        /// </summary>
        public DockSiteSerializationBehavior SerializationBehavior { get; set; }

        public DockingWindowDeserializationBehavior ToolWindowDeserializationBehavior { get; set; }

        public string SaveToString(DockSite dockSite) =>
            new XElement("DockSiteLayout", dockSite.ToolWindows.Select(w =>
                new XElement("ToolWindow", new XAttribute("Name", w.Name ?? ""), new XAttribute("State", w.State)))).ToString();

        public void LoadFromString(string layout, DockSite dockSite)
        {
            var windows = dockSite.ToolWindows.ToDictionary(w => w.Name ?? "");
            foreach (var element in XElement.Parse(layout).Elements("ToolWindow"))
                if (windows.TryGetValue((string)element.Attribute("Name"), out var window) &&
                    Enum.TryParse((string)element.Attribute("State"), out DockingWindowState state))
                    window.ParentContainer?.SetState(state);
        }
    }
}
