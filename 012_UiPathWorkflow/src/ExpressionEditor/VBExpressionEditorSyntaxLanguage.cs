/*
 * Provides a VB syntax language for expression editing backed by one static project assembly,
 * whose references and the Namespaces set grow over time. The static constructor seeds two
 * references and starts a background load of the default import references. InitIntellisense
 * prepares the language on a low-priority STA thread. UpdateReferences handles namespaces seen
 * later by scanning loaded assemblies on another thread. Namespaces is replaced whole by a new
 * immutable set instead of being changed in place, so a reader always sees a complete set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Languages.DotNet;
using ActiproSoftware.Text.Languages.DotNet.Reflection;
using ActiproSoftware.Text.Languages.DotNet.Reflection.Implementation;
using ActiproSoftware.Text.Languages.VB.Implementation;
using Microsoft.VisualBasic.Activities;
using UiPath.Configuration;
using UiPath.Workflow.Designer;

namespace UiPath.Workflow.ExpressionEditor
{
    internal class VBExpressionEditorSyntaxLanguage : VBSyntaxLanguage
    {
        private static IProjectAssembly s_referenceRepository;

        /// <summary>
        /// Imported namespaces already handled. UpdateReferences skips any namespace found here.
        /// </summary>
        public static ImmutableHashSet<string> Namespaces;

        /// <summary>
        /// Set while an UpdateReferences scan runs; calls that arrive meanwhile return at once.
        /// </summary>
        private static bool s_isProcessingContext;

        static VBExpressionEditorSyntaxLanguage()
        {
            Namespaces = ImmutableHashSet<string>.Empty;
            s_referenceRepository = new VBProjectAssembly("ExpressionEditor");
            s_referenceRepository.AssemblyReferences.Add("System.Collections");
            s_referenceRepository.AssemblyReferences.Add("System");
            // Default references load off the calling thread, so Namespaces may still be empty
            // right after type initialisation.
            var worker = new BackgroundWorker();
            worker.DoWork += LoadDefaultAssemblies;
            worker.RunWorkerAsync();
        }

        internal static IProjectAssembly ProjectAssembly
        {
            get { return s_referenceRepository; }
        }

        /// <summary>
        /// Creates a throwaway SyntaxEditor and assigns a new language to it, so setup work happens
        /// early; any failure is swallowed.
        /// </summary>
        internal static void InitIntellisense()
        {
            var thread = new Thread(() =>
            {
                try
                {
                    // The ambient repository stores reflection data in the configured cache
                    // folder.
                    AmbientAssemblyRepositoryProvider.Repository = new FileBasedAssemblyRepository(UserConfiguration.CacheFolder);
                    new ActiproSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor().Document.Language = new VBExpressionEditorSyntaxLanguage();
                }
                catch
                {
                }
            })
            {
                Priority = ThreadPriority.Lowest
            };
            // SyntaxEditor is a WPF control and must be created on an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Merges the designer's default import references and the VB default import references
        /// into the shared assembly and into Namespaces.
        /// </summary>
        private static void LoadDefaultAssemblies(object sender, DoWorkEventArgs e)
        {
            var namespacesBuilder = Namespaces.ToBuilder();
            foreach (VisualBasicImportReference importReference in DesignerAddIn.DefaultVisualBasicSettings.ImportReferences)
            {
                try
                {
                    // Each reference is added in its own try, so one failing entry does not stop
                    // the rest.
                    s_referenceRepository.AssemblyReferences.Add(importReference.Assembly);
                    namespacesBuilder.Add(importReference.Import);
                }
                catch
                {
                }
            }
            foreach (VisualBasicImportReference importReference in VisualBasicSettings.Default.ImportReferences)
            {
                try
                {
                    s_referenceRepository.AssemblyReferences.Add(importReference.Assembly);
                    namespacesBuilder.Add(importReference.Import);
                }
                catch
                {
                }
            }
            Namespaces = namespacesBuilder.ToImmutable();
        }

        /// <summary>
        /// Attaches the shared static project assembly to this language instance; every instance
        /// gets the same one.
        /// </summary>
        internal void RegisterProjectAssembly()
        {
            DotNetSyntaxLanguageExtensions.RegisterProjectAssembly(this, s_referenceRepository);
        }

        /// <summary>
        /// Schedules a background scan for namespaces not yet in Namespaces.
        /// </summary>
        public static void UpdateReferences(Collection<string> importedNamespaces)
        {
            // A call made during a scan is dropped, not queued. Its namespaces are still missing
            // from Namespaces, so a later call picks them up.
            if (s_isProcessingContext)
            {
                return;
            }

            // Example: importing {System, Foo.Bar} when Namespaces holds System leaves only
            // [Foo.Bar] to scan.
            List<string> newNamespaces = importedNamespaces.Where(nsp => !Namespaces.Contains(nsp)).ToList();
            if (newNamespaces.Count == 0)
            {
                return;
            }

            new Thread(() =>
            {
                try
                {
                    s_isProcessingContext = true;
                    // Dynamic assemblies are skipped because they have no file on disk to
                    // reference.
                    List<Assembly> loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(asm => !asm.IsDynamic).ToList();
                    List<string> referencedAssemblies = s_referenceRepository.AssemblyReferences.Select(asm => asm.Assembly.Name).ToList();
                    var namespacesBuilder = Namespaces.ToBuilder();
                    foreach (string namespaceName in newNamespaces)
                    {
                        LoadFromDomain(loadedAssemblies, referencedAssemblies, namespaceName);
                        // The namespace is recorded even if no assembly exported it, so it is not
                        // scanned again.
                        namespacesBuilder.Add(namespaceName);
                    }
                    Namespaces = namespacesBuilder.ToImmutable();
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
                // Cleared after the catch, so a failed scan still lets later updates run.
                s_isProcessingContext = false;
            })
            {
                Priority = ThreadPriority.Lowest
            }.Start();
        }

        private static void LoadFromDomain(IEnumerable<Assembly> loadedAssemblies, IEnumerable<string> referencedAssemblies, string namespaceName)
        {
            // Locking serialises scans that change the shared repository.
            lock (s_referenceRepository)
            {
                // While exported types are read, reflection-only Windows Runtime namespace lookups
                // are answered by loading the resolved metadata files; the handler is removed in
                // finally.
                EventHandler<NamespaceResolveEventArgs> resolveHandler = (s, args) =>
                {
                    foreach (string path in WindowsRuntimeMetadata.ResolveNamespace(args.NamespaceName, null))
                    {
                        args.ResolvedAssemblies.Add(Assembly.ReflectionOnlyLoadFrom(path));
                    }
                };
                WindowsRuntimeMetadata.ReflectionOnlyNamespaceResolve += resolveHandler;
                try
                {
                    foreach (Assembly assembly in loadedAssemblies)
                    {
                        try
                        {
                            // Assemblies already referenced by name are skipped.
                            if (referencedAssemblies.Contains(assembly.GetName().Name))
                            {
                                continue;
                            }
                            // A match needs a type in exactly this namespace: a type in
                            // System.Data.Common does not match System.Data.
                            if (assembly.ExportedTypes.FirstOrDefault(type => type.Namespace == namespaceName) != null)
                            {
                                // The assembly is referenced by file location and also loaded into
                                // the ambient assembly repository.
                                s_referenceRepository.AssemblyReferences.AddFrom(assembly.Location);
                                AmbientAssemblyRepositoryProvider.Repository.Add(AmbientAssemblyRepositoryProvider.Repository.Load(assembly));
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    WindowsRuntimeMetadata.ReflectionOnlyNamespaceResolve -= resolveHandler;
                }
            }
        }
    }
}
