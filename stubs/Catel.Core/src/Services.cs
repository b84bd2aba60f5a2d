// Stands in for Catel.Core's argument checks, type factory, configuration service, path and task
// helpers (Catel is not served for net48).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Catel
{
    public static class Argument
    {
        public static void IsNotNull(string paramName, object paramValue)
        {
            if (paramValue == null)
                throw new ArgumentNullException(paramName);
        }

        public static void IsNotNull<T>(Expression<Func<T>> expression)
        {
            if (expression.Compile()() == null)
                throw new ArgumentNullException(((MemberExpression)expression.Body).Member.Name);
        }
    }
}

namespace Catel.IoC
{
    public interface IServiceLocator
    {
        object ResolveType(Type type);
    }

    public interface ITypeFactory
    {
        object CreateInstance(Type type);
    }

    /// <summary>Creates instances, filling constructor parameters from the service locator.</summary>
    public class TypeFactory : ITypeFactory
    {
        public static ITypeFactory Default { get; } = new TypeFactory();

        public object CreateInstance(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            // The parameterless constructor is taken whenever the type has one; Catel's
            // TypeFactory tries the constructors with the most parameters first and falls back to
            // fewer when a parameter cannot be resolved.
            if (constructor == null || type.GetConstructor(Type.EmptyTypes) != null)
                return Activator.CreateInstance(type);
            return constructor.Invoke(constructor.GetParameters().Select(p => ServiceLocator.Default.ResolveType(p.ParameterType)).ToArray());
        }
    }
}

namespace Catel.Configuration
{
    public enum ConfigurationContainer { Local, Roaming }

    public interface IConfigurationService
    {
        T GetValue<T>(ConfigurationContainer container, string key, T defaultValue = default(T));
        void SetValue(ConfigurationContainer container, string key, object value);
    }

    /// <summary>Values kept in memory per container; a key never set gives the default.</summary>
    public class ConfigurationService : IConfigurationService
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public T GetValue<T>(ConfigurationContainer container, string key, T defaultValue = default(T))
        {
            lock (_values)
                return _values.TryGetValue(container + "." + key, out var value) ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
        }

        /// <summary>
        /// Nothing is written to disk, unlike Catel, which saves the values to a configuration
        /// file.
        /// </summary>
        public void SetValue(ConfigurationContainer container, string key, object value)
        {
            lock (_values) _values[container + "." + key] = value;
        }
    }
}

namespace Catel.IO
{
    public static class Path
    {
        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);

        /// <summary>The application's folder under the roaming application data: company\product.</summary>
        public static string GetApplicationDataDirectory()
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Path).Assembly;
            var company = (Attribute.GetCustomAttribute(assembly, typeof(System.Reflection.AssemblyCompanyAttribute)) as System.Reflection.AssemblyCompanyAttribute)?.Company;
            var product = assembly.GetName().Name;
            var directory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), company ?? product, product);
            System.IO.Directory.CreateDirectory(directory);
            return directory;
        }
    }
}

namespace Catel.Threading
{
    public static class TaskHelper
    {
        /// <summary>Runs the actions side by side on the thread pool and waits for all.</summary>
        public static Task RunAndWaitAsync(params Action[] actions) => Task.WhenAll(actions.Select(Task.Run));
    }
}
