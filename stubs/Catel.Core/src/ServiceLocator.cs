// Stands in for Catel.Core's Catel.IoC.ServiceLocator (Catel is not served for net48).
using System;
using System.Collections.Generic;

namespace Catel.IoC
{
    public enum RegistrationType
    {
        Singleton,
        Transient
    }

    /// <summary>
    /// The process-wide service container: registered instances, registered types (created once),
    /// and concrete types resolved without registration, as Catel does.
    /// </summary>
    public class ServiceLocator : IServiceLocator
    {
        private readonly Dictionary<Type, Func<object>> _registrations = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        private readonly HashSet<Type> _transient = new HashSet<Type>();

        public static ServiceLocator Default { get; } = new ServiceLocator();

        public void RegisterInstance<T>(T instance)
        {
            lock (_instances) _instances[typeof(T)] = instance;
        }

        public void RegisterType<TService, TImplementation>(RegistrationType registrationType = RegistrationType.Singleton, bool registerIfAlreadyRegistered = true) where TImplementation : TService
        {
            if (!registerIfAlreadyRegistered && IsTypeRegistered<TService>())
                return;
            lock (_instances)
            {
                _instances.Remove(typeof(TService));
                _registrations[typeof(TService)] = () => TypeFactory.Default.CreateInstance(typeof(TImplementation));
                if (registrationType == RegistrationType.Transient) _transient.Add(typeof(TService)); else _transient.Remove(typeof(TService));
            }
        }

        public bool IsTypeRegistered<T>()
        {
            lock (_instances) return _instances.ContainsKey(typeof(T)) || _registrations.ContainsKey(typeof(T));
        }

        public T ResolveType<T>() => (T)ResolveType(typeof(T));

        public object ResolveType(Type type)
        {
            if (type == typeof(IServiceLocator))
                return this;
            lock (_instances)
            {
                if (_instances.TryGetValue(type, out var instance))
                    return instance;
                if (_registrations.TryGetValue(type, out var create))
                    return _transient.Contains(type) ? create() : _instances[type] = create();
                if (!type.IsAbstract && !type.IsInterface)
                    return _instances[type] = TypeFactory.Default.CreateInstance(type);
                // Default services: an interface IName resolves to the class Name beside it.
                var defaultType = type.IsInterface ? type.Assembly.GetType(type.Namespace + "." + type.Name.Substring(1)) : null;
                if (defaultType != null && type.IsAssignableFrom(defaultType))
                    return _instances[type] = TypeFactory.Default.CreateInstance(defaultType);
            }
            // A type that cannot be resolved throws InvalidOperationException here, where Catel
            // throws its TypeNotRegisteredException.
            throw new InvalidOperationException($"The type '{type.FullName}' is not registered.");
        }
    }
}
