/*
 * Handles package messages routed from the dispatcher: it installs a package through the project
 * installer, lists local packages as published processes, and deletes packages. The constructor
 * registers the handler with the dispatcher. It then creates a named mutex whose name is built
 * from a token generated from the path of the NuGet.config beside the executing assembly. Any
 * failure while creating the mutex is only traced, which leaves _mutex null.
 */
using NuGet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.Project.Deploy;
using UiPath.Service.Core;
using static UiPath.Service.Messages.Remote;

namespace UiPath.Service.Impl
{
    /// <summary>
    /// Handler class for all packages commands
    /// </summary>
    partial class PackageProvider : BaseHandlerImpl
    {
        private IMessageDispatcher _dispatcher;
        /// <summary>
        /// The named mutex for NuGet.config writes; it stays null when creation in the constructor
        /// fails.
        /// </summary>
        private Mutex _mutex;
        private IProjectInstaller _projectInstaller;
        private INugetEnumerator _nugetEnumerator;

        /// <summary>
        /// ctor 
        /// </summary>
        /// <param name="dispatcher">message dispatcher to register the command handling methods</param>
        /// <param name="projectInstaller">helper class for installing project</param>
        /// <param name="nugetEnumerator">helper class for enumerating packages from nuget</param>
        public PackageProvider(IMessageDispatcher dispatcher, IProjectInstaller projectInstaller, INugetEnumerator nugetEnumerator)
        {
            _projectInstaller = projectInstaller;
            _nugetEnumerator = nugetEnumerator;

            _dispatcher = dispatcher;
            // Registration sits outside the try, so the handler stays registered even when mutex
            // creation below fails.
            _dispatcher.RegisterHandler(this);

            //create the global mutex for writing to NuGet.config
            try
            {
                var nugetConfigPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "NuGet.config");
                // The Global\ prefix puts the name in the machine-wide namespace rather than the
                // current session's.
                var mutexName = $"Global\\{EncryptionUtility.GenerateUniqueToken(nugetConfigPath)}";

                Trace.TraceInformation("Mutex at " + nugetConfigPath + ", id : " + mutexName);

                CreateGlobalMutexFullRights(mutexName);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to create NuGet mutex, " + ex.Message);
            }
        }

        private void CreateGlobalMutexFullRights(string id)
        {
            bool createdNew;
            // Everyone (WorldSid) is granted Modify and Synchronize, so processes running under
            // other accounts can open the same mutex and wait on it.
            var sidEveryone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var mutexAccessRule = new MutexAccessRule(sidEveryone,
                                                      MutexRights.Modify | MutexRights.Synchronize,
                                                      AccessControlType.Allow);

            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAccessRule);

            try
            {
                // The mutex is created unowned; if one with this name already exists, it is opened
                // instead and createdNew comes back false.
                _mutex = new Mutex(false, id, out createdNew, mutexSecurity);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
        }

        private async Task OnInstallPackage(IMessage msg, CancellationToken ct)
        {
            var installPackagedMsg = (InstallPackageMsg)msg;

            string packageId = installPackagedMsg.Value.PackageId;
            string packageVersion = installPackagedMsg.Value.PackageVersion;

            var installParams = new UiPath.Service.Core.InstallProjectCommand(packageId, packageVersion);
            var installed = await _projectInstaller.Install(installParams);
            installPackagedMsg.NugetPackage = installed.NugetPackage;

            // The callback is read once into a local and invoked on a thread-pool task, which is
            // awaited, so the handler finishes only after the notification has run.
            var callback = installPackagedMsg.Callback;
            if (installPackagedMsg.Callback != null)
            {
                await Task.Run(() =>
                {
                    callback?.OnPackagesUpdated();
                });
            }
        }

        private Task OnGetProcesses(IMessage msg, CancellationToken ct)
        {
            var processes = new List<PublishedProcess>();
            var getProcessesMsg = (GetLocalProcessesMsg)msg;
            // Enumeration runs on the thread pool, and each package id/version pair becomes one
            // PublishedProcess whose ProcessName is the package id. For example, id Foo with
            // version 1.2.0 gives PackageId Foo, PackageVersion "1.2.0" and ProcessName Foo.
            return Task.Run(async () =>
            {
                foreach (var kvp in await _nugetEnumerator.GetPackages())
                {
                    processes.Add(new PublishedProcess
                    {
                        PackageId = kvp.Key,
                        PackageVersion = kvp.Value.ToString(),
                        ProcessName = kvp.Key
                    });
                }
                // Response is set only after the whole list is built; an empty package set yields
                // an empty list, not null.
                getProcessesMsg.Response = processes;
            });
        }

        #region Overrides

        /// <summary>
        /// Each message type maps to exactly one handler; Dictionary.Add throws if the same type is
        /// added twice.
        /// </summary>
        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
        {
            routingTable.Add(typeof(InstallPackageMsg), OnInstallPackage);
            routingTable.Add(typeof(DeletePackageMsg), OnDeletePackage);
            routingTable.Add(typeof(GetLocalProcessesMsg), OnGetProcesses);
        }

        #endregion
    }
}
