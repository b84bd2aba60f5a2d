// Stands in for Actipro's .NET languages add-on (ActiproSoftware.Text.Addons.DotNet.Wpf, not
// served): project assemblies with their references found through the loaded framework, and the
// assembly repository (a cache folder) that keeps what was loaded; no code is parsed here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ActiproSoftware.Text;

namespace ActiproSoftware.Text.Languages.DotNet.Reflection
{
    public interface IAssembly
    {
        string Name { get; }
    }

    public interface IAssemblyReference
    {
        IAssembly Assembly { get; }
    }

    public interface IAssemblyReferenceCollection : IEnumerable<IAssemblyReference>
    {
        IAssemblyReference Add(string assemblyName);
        IAssemblyReference AddFrom(string path);
    }

    public interface IProjectAssembly
    {
        string Name { get; }
        IAssemblyReferenceCollection AssemblyReferences { get; }
    }

    public interface IAssemblyRepository
    {
        IAssembly Load(System.Reflection.Assembly assembly);
        void Add(IAssembly assembly);
        void PruneCache();
    }

    public static class AmbientAssemblyRepositoryProvider
    {
        public static IAssemblyRepository Repository { get; set; }
    }

    public class BinaryAssembly : IAssembly, IAssemblyReference
    {
        public BinaryAssembly(AssemblyName name) => Name = name.Name;
        public string Name { get; }
        IAssembly IAssemblyReference.Assembly => this;
    }

    /// <summary>References by name: an assembly that cannot be found is refused, as the real collection does.</summary>
    public class AssemblyReferenceCollection : IAssemblyReferenceCollection
    {
        private readonly List<IAssemblyReference> _references = new List<IAssemblyReference>();

        public IAssemblyReference Add(string assemblyName) =>
            Add(System.Reflection.Assembly.Load(assemblyName).GetName());

        public IAssemblyReference AddFrom(string path) => Add(AssemblyName.GetAssemblyName(path));

        private IAssemblyReference Add(AssemblyName name)
        {
            lock (_references)
            {
                var reference = _references.Find(r => r.Assembly.Name == name.Name);
                if (reference == null)
                    _references.Add(reference = new BinaryAssembly(name));
                return reference;
            }
        }

        public IEnumerator<IAssemblyReference> GetEnumerator()
        {
            lock (_references) return ((IEnumerable<IAssemblyReference>)_references.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace ActiproSoftware.Text.Languages.DotNet.Reflection.Implementation
{
    using ActiproSoftware.Text.Languages.DotNet.Reflection;

    /// <summary>Keeps the assemblies loaded into it; its cache folder is created and left as is.</summary>
    public class FileBasedAssemblyRepository : IAssemblyRepository
    {
        private readonly Dictionary<string, IAssembly> _assemblies = new Dictionary<string, IAssembly>();

        public FileBasedAssemblyRepository(string cachePath)
        {
            CachePath = cachePath;
            System.IO.Directory.CreateDirectory(cachePath);
        }

        public string CachePath { get; }

        /// <summary>
        /// Load only wraps the assembly's name: no types or members are read and nothing goes to
        /// the cache folder, whereas Actipro's repository reflects the assembly's contents and
        /// keeps them as cache files.
        /// </summary>
        public IAssembly Load(System.Reflection.Assembly assembly) => new BinaryAssembly(assembly.GetName());

        public void Add(IAssembly assembly)
        {
            lock (_assemblies) _assemblies[assembly.Name] = assembly;
        }

        /// <summary>
        /// Empty here; Actipro's repository removes outdated files from its cache folder.
        /// </summary>
        public void PruneCache()
        {
        }
    }
}

namespace ActiproSoftware.Text.Languages.DotNet
{
    using ActiproSoftware.Text.Languages.DotNet.Reflection;

    public interface IDotNetContext
    {
        object TargetExpression { get; }
    }

    public static class DotNetSyntaxLanguageExtensions
    {
        public static void RegisterProjectAssembly(this ISyntaxLanguage language, IProjectAssembly projectAssembly) =>
            language.RegisterService(projectAssembly);
    }
}

namespace ActiproSoftware.Text.Languages.DotNet.Resolution
{
    public interface IVariableResolverResult
    {
    }
}
