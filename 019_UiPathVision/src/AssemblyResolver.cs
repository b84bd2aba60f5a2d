/*
 * Loads Emgu and Azure Computer Vision assemblies from the content folder when the runtime cannot
 * find them. The handler is attached once, by the static constructor, which the empty Init call
 * triggers.
 */
using System;
using System.IO;
using System.Reflection;
using NLog;

namespace UiPath.Vision
{
    internal class AssemblyResolver
    {
        static AssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// Has no body; calling it forces the static constructor to run, which registers the
        /// handler.
        /// </summary>
        public static void Init()
        { }

        private static Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
        {
            if (!args.Name.Contains("Emgu") &&
                !args.Name.StartsWith("Microsoft.Azure.CognitiveServices.Vision.ComputerVision"))
            {
                return null;
            }

            try
            {
                var an = new AssemblyName(args.Name);
                // A full name such as "Emgu.CV, Version=..., Culture=neutral" becomes "<content
                // folder>/Emgu.CV.dll"; version and key are ignored.
                return Assembly.LoadFrom(Path.Combine(ContentFolderResolver.ContentFolder, an.Name) + ".dll");
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error(e, $"Could not load assembly {e.Message}");
            }

            return null;
        }
    }
}
