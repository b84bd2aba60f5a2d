// Stands in for Caliburn.Micro's platform part (Caliburn.Micro.Platform, not served): WPF windows
// for view models, the view found by name ("...ViewModel" -> "...View") in AssemblySource and
// attached to its model; the model is activated while its window is shown, and asked before the
// window closes.
using System.Collections.Generic;
using System.Windows;

namespace Caliburn.Micro
{
    public class WindowManager
    {
        public virtual bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            var window = CreateWindow(rootModel);
            if (settings != null)
                foreach (var setting in settings)
                    window.GetType().GetProperty(setting.Key)?.SetValue(window, setting.Value);
            return window.ShowDialog();
        }

        protected virtual Window CreateWindow(object rootModel)
        {
            var view = View.LocateForModel(rootModel);
            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            View.Bind(rootModel, window);
            (rootModel as IActivate)?.ActivateAsync();
            if (rootModel is IGuardClose guard)
                window.Closing += (s, e) => e.Cancel = e.Cancel || !guard.CanCloseAsync().GetAwaiter().GetResult();
            if (rootModel is IDeactivate deactivate)
                window.Closed += (s, e) => deactivate.DeactivateAsync(true);
            return window;
        }
    }
}
