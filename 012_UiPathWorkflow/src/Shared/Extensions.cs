using System;
using System.Activities;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UiPath.Workflow
{
    public static class AssemblyExtensions
    {
        /// <summary>The informational version (which carries a pre-release tag), else the assembly version.</summary>
        public static string GetVersionWithPrereleaseTag(this Assembly assembly) =>
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version.ToString();

        /// <summary>When the assembly was linked: the time stamp of its PE file header (UTC), in local time.</summary>
        public static DateTime GetLinkerTime(this Assembly assembly)
        {
            var buffer = new byte[2048];
            using (var stream = File.OpenRead(assembly.Location))
                stream.Read(buffer, 0, buffer.Length);
            var header = BitConverter.ToInt32(buffer, 60);
            var seconds = BitConverter.ToInt32(buffer, header + 8);
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
        }
    }

    public static class PathStringExtensions
    {
        /// <summary>The path relative to a folder ("a\b.xaml" for "C:\p\a\b.xaml" and "C:\p"); unchanged when outside it.</summary>
        public static string GetPathRelativeTo(this string path, string basePath)
        {
            var folder = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? full.Substring(folder.Length) : path;
        }
    }

    public static class TypeExtensions
    {
        /// <summary>
        /// The type's name with its generic arguments, in C# ("List&lt;String&gt;") or Visual Basic
        /// ("List(Of String)") form, or without them.
        /// </summary>
        public static string FriendlyName(this Type type, bool visualBasicSyntax = false, bool withoutGenericArguments = false)
        {
            if (type.IsArray)
                return type.GetElementType().FriendlyName(visualBasicSyntax) + (visualBasicSyntax ? "()" : "[]");
            var name = type.Name;
            var tick = name.IndexOf('`');
            if (tick >= 0)
                name = name.Substring(0, tick);
            if (!type.IsGenericType || withoutGenericArguments)
                return name;
            var arguments = string.Join(", ", type.GetGenericArguments().Select(a => a.IsGenericParameter ? a.Name : a.FriendlyName(visualBasicSyntax)));
            return visualBasicSyntax ? $"{name}(Of {arguments})" : $"{name}<{arguments}>";
        }

        public static string DisplayName(this Type type) => type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;

        public static string Description(this Type type) => type.GetCustomAttribute<DescriptionAttribute>()?.Description;

        public static string CategoryPath(this Type type) => type.GetCustomAttribute<CategoryAttribute>()?.Category;

        public static string HelpKeyword(this Type type) => type.GetCustomAttribute<HelpKeywordAttribute>()?.HelpKeyword;

        /// <summary>A public, concrete activity (or activity factory) the toolbox can create, not hidden from it.</summary>
        public static bool CanAddToToolbox(this Type type) =>
            type.IsPublic && !type.IsAbstract && !type.IsInterface
            && (typeof(Activity).IsAssignableFrom(type) || typeof(System.Activities.Presentation.IActivityTemplateFactory).IsAssignableFrom(type))
            && (type.IsGenericTypeDefinition || type.GetConstructor(Type.EmptyTypes) != null)
            && type.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false
            && type.GetCustomAttribute<ToolboxItemAttribute>() is var toolbox && (toolbox == null || toolbox.ToolboxItemTypeName != "");

        /// <summary>A property type shown with its own sub-properties.</summary>
        public static bool IsExpandableProperty(this Type type) =>
            !type.IsPrimitive && type != typeof(string) && TypeDescriptor.GetConverter(type) is ExpandableObjectConverter;

        public static bool IsSubclassOfRawGeneric(this Type type, Type generic)
        {
            for (var current = type; current != null && current != typeof(object); current = current.BaseType)
                if ((current.IsGenericType ? current.GetGenericTypeDefinition() : current) == generic)
                    return true;
            return false;
        }
    }
}
