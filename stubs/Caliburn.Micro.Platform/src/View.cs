// Stands in for Caliburn.Micro's view location and binding (Caliburn.Micro.Platform, not served):
// View.Model shows the view found by name ("...ViewModel" -> "...View") in AssemblySource, bound
// to its model and attached to it.
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class View
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d) => d.GetValue(ModelProperty);

        public static void SetModel(DependencyObject d, object value) => d.SetValue(ModelProperty, value);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = e.NewValue == null ? null : LocateForModel(e.NewValue);
            ((ContentControl)d).Content = view;
            if (view != null)
                Bind(e.NewValue, view);
        }

        internal static UIElement LocateForModel(object model)
        {
            var viewName = model.GetType().FullName.Replace("ViewModel", "View");
            // A view that cannot be found throws here, while Caliburn.Micro's ViewLocator returns
            // a text block saying the view cannot be found.
            var viewType = AssemblySource.Instance.Select(a => a.GetType(viewName)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException($"No view '{viewName}' for {model.GetType().FullName}.");
            var view = (UIElement)Activator.CreateInstance(viewType);
            // A view without a constructor of its own loads its markup here.
            viewType.GetMethod("InitializeComponent", BindingFlags.Public | BindingFlags.Instance)?.Invoke(view, null);
            return view;
        }

        internal static void Bind(object model, UIElement view)
        {
            ((FrameworkElement)view).DataContext = model;
            (model as IViewAware)?.AttachView(view, null);
        }

        internal static void ExecuteOnLoad(FrameworkElement element, RoutedEventHandler handler)
        {
            if (element.IsLoaded)
            {
                handler(element, new RoutedEventArgs());
                return;
            }
            RoutedEventHandler loaded = null;
            loaded = (s, e) =>
            {
                element.Loaded -= loaded;
                handler(s, e);
            };
            element.Loaded += loaded;
        }
    }
}
