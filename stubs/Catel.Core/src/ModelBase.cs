// Stands in for Catel.Core's Catel.Data model base (Catel is not served for net48): properties
// registered once per type, stored per instance, with change notification.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Catel.Data
{
    public class PropertyData
    {
        internal PropertyData(string name, Type type, object defaultValue)
        {
            Name = name;
            Type = type;
            DefaultValue = defaultValue ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
        }

        public string Name { get; }
        public Type Type { get; }
        public object DefaultValue { get; }
        public EventHandler<AdvancedPropertyChangedEventArgs> PropertyChangedEventHandler { get; internal set; }
    }

    public class AdvancedPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public AdvancedPropertyChangedEventArgs(object sender, string propertyName, object oldValue = null, object newValue = null)
            : base(propertyName)
        {
            OriginalSender = sender;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OriginalSender { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public abstract class ModelBase : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This only builds a PropertyData; Catel also records the property for the registering
        /// type, while here nothing keeps it and each instance stores values by property name
        /// alone.
        /// </summary>
        public static PropertyData RegisterProperty(string name, Type type, object defaultValue = null) =>
            new PropertyData(name, type, defaultValue);

        /// <summary>A property whose handler runs (with the model as sender) each time its value changes.</summary>
        public static PropertyData RegisterProperty(string name, Type type, object defaultValue, EventHandler<AdvancedPropertyChangedEventArgs> propertyChangedEventHandler,
            bool includeInSerialization = true, bool includeInBackup = true, bool isModelBaseProperty = false) =>
            new PropertyData(name, type, defaultValue) { PropertyChangedEventHandler = propertyChangedEventHandler };

        protected T GetValue<T>(PropertyData property) =>
            _values.TryGetValue(property.Name, out var value) ? (T)value : (T)property.DefaultValue;

        protected void SetValue(PropertyData property, object value)
        {
            var oldValue = _values.TryGetValue(property.Name, out var old) ? old : property.DefaultValue;
            _values[property.Name] = value;
            if (!Equals(oldValue, value))
            {
                var e = new AdvancedPropertyChangedEventArgs(this, property.Name, oldValue, value);
                property.PropertyChangedEventHandler?.Invoke(this, e);
                RaisePropertyChanged(this, e);
            }
        }

        protected void RaisePropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> property) =>
            RaisePropertyChanged(((System.Linq.Expressions.MemberExpression)property.Body).Member.Name);

        protected void RaisePropertyChanged(string propertyName) =>
            RaisePropertyChanged(this, new AdvancedPropertyChangedEventArgs(this, propertyName));

        private void RaisePropertyChanged(object sender, AdvancedPropertyChangedEventArgs e)
        {
            OnPropertyChanged(e);
            PropertyChanged?.Invoke(sender, e);
        }

        protected virtual void OnPropertyChanged(AdvancedPropertyChangedEventArgs e)
        {
        }
    }
}
