// Stands in for Caliburn.Micro's platform part (Caliburn.Micro.Platform, not served): WPF windows
// for view models, the view found by name ("...ViewModel" -> "...View") in AssemblySource.
using System;
using System.Collections.Generic;
using System.Linq;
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
            var viewName = rootModel.GetType().FullName.Replace("ViewModel", "View");
            var viewType = AssemblySource.Instance.Select(a => a.GetType(viewName)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException($"No view '{viewName}' for {rootModel.GetType().FullName}.");
            var view = Activator.CreateInstance(viewType);
            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            window.DataContext = rootModel;
            return window;
        }
    }
}
