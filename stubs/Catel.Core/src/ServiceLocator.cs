// Stands in for Catel.Core's Catel.IoC.ServiceLocator (Catel is not served for net48).
using System;
using System.Collections.Generic;

namespace Catel.IoC
{
    /// <summary>
    /// The process-wide service container: registered instances, registered types (created once),
    /// and concrete types resolved without registration, as Catel does.
    /// </summary>
    public class ServiceLocator
    {
        private readonly Dictionary<Type, Func<object>> _registrations = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static ServiceLocator Default { get; } = new ServiceLocator();

        public void RegisterInstance<T>(T instance)
        {
            lock (_instances) _instances[typeof(T)] = instance;
        }

        public void RegisterType<TService, TImplementation>() where TImplementation : TService
        {
            lock (_instances)
            {
                _instances.Remove(typeof(TService));
                _registrations[typeof(TService)] = () => Activator.CreateInstance(typeof(TImplementation));
            }
        }

        public bool IsTypeRegistered<T>()
        {
            lock (_instances) return _instances.ContainsKey(typeof(T)) || _registrations.ContainsKey(typeof(T));
        }

        public T ResolveType<T>() => (T)ResolveType(typeof(T));

        public object ResolveType(Type type)
        {
            lock (_instances)
            {
                if (_instances.TryGetValue(type, out var instance))
                    return instance;
                if (_registrations.TryGetValue(type, out var create))
                    return _instances[type] = create();
                if (!type.IsAbstract && !type.IsInterface)
                    return _instances[type] = Activator.CreateInstance(type);
            }
            throw new InvalidOperationException($"The type '{type.FullName}' is not registered.");
        }
    }
}
