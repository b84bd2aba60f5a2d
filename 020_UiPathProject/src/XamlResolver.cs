/*
 * Extends XAML type lookup so that types the standard schema context cannot resolve are loaded
 * from activity package assemblies. The override first tries the base lookup. It then asks the
 * activity package manager for an assembly path and loads that assembly, preferring a same-named
 * copy next to the executing assembly. It finds the type by name and closes it over any type
 * arguments. Any failure is swallowed and the base lookup is tried again, so the result can still
 * be null.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xaml;

namespace UiPath.Project
{
    /// <summary>
    /// Custom implementation of <see cref="XamlSchemaContext"/>
    /// </summary>
    /// <remarks>
    /// This is required so that Workflow Designer control could find the
    /// specific workflow activities types. Without this implementation
    /// we could not have, Workflow Designer and Activity libraries from NuGet Package
    /// with the same namespace.
    /// </remarks>
    public class XamlResolver : XamlSchemaContext
    {
        public XamlType GetXamlType(string xamlNamespace, string name)
        {
            return GetXamlType(xamlNamespace, name, null);
        }


        protected override XamlType GetXamlType(string xamlNamespace, string name,
            params XamlType[] typeArguments)
        {
            var result = base.GetXamlType(xamlNamespace, name, typeArguments);
            if (result != null)
                return result;

            string typeName = name;

            if (typeArguments != null)
            {
                // Generic types are searched by their CLR name with an arity suffix, so List with
                // one type argument becomes "List`1".
                typeName = name + "`" + typeArguments.Length;
            }

            string asmPath = ActivityPackageManager.Instance.FindAssembly(xamlNamespace, typeName);
            if (asmPath != null)
            {
                try
                {
                    string localPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Path.GetFileName(asmPath));
                    Assembly asm = File.Exists(localPath) ? Assembly.LoadFile(localPath) : Assembly.LoadFile(asmPath);
                    Type nativeType = GetType(asm, typeName, typeArguments);
                    result = GetXamlType(nativeType);
                }
                catch
                {
                }
            }
            if (result == null)
                result = base.GetXamlType(xamlNamespace, name, typeArguments);
            return result;
        }

        private static Type GetType(Assembly asm, string name, params XamlType[] typeArgs)
        {
            var type = asm.GetTypes().FirstOrDefault(t => t.Name == name);
            if (typeArgs != null && typeArgs.Count() > 0)
            {
                var genericArgs = typeArgs.Select(t => t.UnderlyingType).ToArray();
                // If any type argument has no underlying CLR type, the generic type cannot be
                // built, so null is returned.
                if (genericArgs.Any(t => t == null))
                    return null;
                type = type.MakeGenericType(genericArgs);
            }
            return type;
        }
    }
}
