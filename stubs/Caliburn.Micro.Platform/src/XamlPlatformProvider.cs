// Stands in for Caliburn.Micro's WPF platform provider (Caliburn.Micro.Platform, not served): the
// UI thread is the application's dispatcher, a view's first load runs its model's OnViewLoaded,
// and a screen closes its window (setting its dialog result when one is given).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Caliburn.Micro
{
    public class XamlPlatformProvider : IPlatformProvider
    {
        /// <summary>
        /// Always false in this stub, whereas Caliburn.Micro's provider reports whether the code is
        /// running inside a designer.
        /// </summary>
        public bool InDesignMode => false;

        public bool PropertyChangeNotificationsOnUIThread => true;

        private static bool CheckAccess() => Application.Current == null || Application.Current.Dispatcher.CheckAccess();

        public void BeginOnUIThread(Action action) => Application.Current.Dispatcher.BeginInvoke(action);

        public void OnUIThread(Action action)
        {
            if (CheckAccess())
                action();
            else
                Application.Current.Dispatcher.Invoke(action);
        }

        public Task OnUIThreadAsync(Func<Task> action) =>
            CheckAccess() ? action() : Application.Current.Dispatcher.InvokeAsync(action).Task.Unwrap();

        public void ExecuteOnFirstLoad(object view, Action<object> handler)
        {
            if (view is FrameworkElement element)
                View.ExecuteOnLoad(element, (s, e) => handler(s));
        }

        public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
        {
            if (!(view is FrameworkElement element))
                return;
            EventHandler updated = null;
            updated = (s, e) =>
            {
                element.LayoutUpdated -= updated;
                handler(element);
            };
            element.LayoutUpdated += updated;
        }

        /// <summary>
        /// Returns the view unchanged, whereas Caliburn.Micro's provider steps past a generated
        /// view to the first view that is not generated.
        /// </summary>
        public object GetFirstNonGeneratedView(object view) => view;

        public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
        {
            if (viewModel is IChild child && child.Parent is IConductor conductor)
                return token => conductor.CloseItemAsync(viewModel, token);
            foreach (var view in views)
                if (view is Window window)
                    return token =>
                    {
                        if (dialogResult != null)
                            window.DialogResult = dialogResult;
                        else
                            window.Close();
                        return Task.FromResult(true);
                    };
            return token => Task.FromResult(true);
        }
    }
}
