// Stands in for Caliburn.Micro's actions (Caliburn.Micro.Platform, not served): Message.Attach
// "[Event Name] = [Action Method(arguments)]", several split by ';' ("Method" alone is the
// element's Click), calls the method of the element's data context; the arguments "$source" and
// "$eventArgs" are the event's sender and arguments.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace Caliburn.Micro
{
    public static class Message
    {
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        private static readonly Regex Pattern = new Regex(@"^\s*(?:\[Event\s+(\w+)\]\s*=\s*)?\[?\s*(?:Action\s+)?(\w+)\s*(?:\(([^)]*)\))?\s*\]?\s*$");

        public static string GetAttach(DependencyObject d) => (string)d.GetValue(AttachProperty);

        public static void SetAttach(DependencyObject d, string value) => d.SetValue(AttachProperty, value);

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            foreach (var text in ((string)e.NewValue).Split(';').Where(t => t.Trim().Length > 0))
            {
                var match = Pattern.Match(text);
                if (!match.Success)
                    throw new FormatException($"Cannot parse the message '{text}'.");
                var eventInfo = d.GetType().GetEvent(match.Groups[1].Success ? match.Groups[1].Value : "Click")
                    ?? throw new InvalidOperationException($"{d.GetType().Name} has no event for '{text}'.");
                var trigger = new Trigger((FrameworkElement)d, match.Groups[2].Value,
                    match.Groups[3].Value.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray());
                eventInfo.AddEventHandler(d, Delegate.CreateDelegate(eventInfo.EventHandlerType, trigger, typeof(Trigger).GetMethod(nameof(Trigger.Fire))));
            }
        }

        private class Trigger
        {
            private readonly FrameworkElement _element;
            private readonly string _method;
            private readonly string[] _arguments;

            public Trigger(FrameworkElement element, string method, string[] arguments)
            {
                _element = element;
                _method = method;
                _arguments = arguments;
            }

            public void Fire(object sender, EventArgs e)
            {
                var target = _element.DataContext;
                // Only this element's own DataContext is searched, and a miss throws;
                // Caliburn.Micro instead looks for a target up the element tree. Arguments other
                // than $source and $eventArgs are passed as plain strings, where Caliburn.Micro
                // converts them to the parameter types.
                var method = target?.GetType().GetMethods().FirstOrDefault(m => m.Name == _method && m.GetParameters().Length == _arguments.Length)
                    ?? throw new InvalidOperationException($"No method '{_method}' with {_arguments.Length} parameters on {target?.GetType().Name ?? "no data context"}.");
                method.Invoke(method.IsStatic ? null : target, _arguments.Select(a => a == "$eventArgs" ? e : a == "$source" ? sender : (object)a).ToArray());
            }
        }
    }
}
