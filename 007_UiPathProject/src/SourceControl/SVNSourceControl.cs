/*
 * Implements the IVersionControl contract over a Subversion working copy through a SharpSvn
 * client. Connect either attaches to an existing working copy or checks a repository URI out into
 * the project path, and Disconnect cleans up, releases locks on unmodified files and disposes the
 * client. Editing a file takes an SVN lock after updating it, and check-in or undo release the
 * locks of the chosen paths. Client calls go through SVNClientAction so a please-wait scope is
 * shown. Item statuses are memoized in a per-path cache that add, delete, move, check-in, undo and
 * Refresh invalidate, and outcomes reach listeners through ProjectUpdated.
 */
using Catel.IoC;
using Catel.Services;
using SharpSvn;
using SharpSvn.Remote;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UiPath.Project.SVN;
using UiPath.SourceControl.Properties;

namespace UiPath.Project.SourceControl
{
    /// <summary>
    /// Holds one SvnClient at a time; it is null before Connect and after Dispose, and IsConnected
    /// treats that as disconnected.
    /// </summary>
    public sealed class SVNSourceControl : IVersionControl
    {        
        #region Members
        /// <summary>
        /// Created anew by each Connect; Dispose detaches the error handler and sets it back to
        /// null.
        /// </summary>
        private SvnClient _svnClient;
        /// <summary>
        /// Root of the working copy and target of the status, cleanup and resolve calls; null means
        /// not connected.
        /// </summary>
        private string _workspacePath;
        /// <summary>
        /// Resolved once in the constructor and used by SVNClientAction to show a waiting indicator
        /// around each client call.
        /// </summary>
        private IPleaseWaitService _pleaseWaitService;
        /// <summary>
        /// Per-path cache: Item1 is the last local node status read, and Item2 is set to true only
        /// by a successful EditItem lock, letting EditItem and CanEditItem answer without the
        /// server. Entries never expire by time; only explicit removal or Clear drops them.
        /// </summary>
        private readonly Dictionary<string, Tuple<SvnStatus, bool>> _cachedItemsStatus = new Dictionary<string, Tuple<SvnStatus, bool>>();
        private readonly List<string> _checkOutPaths = new List<string>();
        #endregion

        #region Properties        
        public int Priority { get; private set; }
        #endregion

        #region Events
        /// <summary>
        /// Each event starts with an empty handler so it can be raised without a null check.
        /// </summary>
        public event EventHandler Connected = (e, f) => { };
        public event EventHandler Disconnected = (e, f) => { };
        public event EventHandler<ProjectOperationEventArgs> ProjectUpdated = (e, f) => { };
        #endregion
        
        #region Constructors
        public SVNSourceControl(int priority = 0)
        {
            Priority = priority;
            // The Catel service locator must already have an IPleaseWaitService registered when
            // this object is built.
            _pleaseWaitService = ServiceLocator.Default.ResolveType<IPleaseWaitService>();
        }
        #endregion
        #region Methods
        /// <summary>
        /// Attaches to an existing working copy: resets client and caches, then checks that the
        /// path is versioned without cleanup or update. Exceptions end in Disconnect and are not
        /// rethrown, so callers learn of success only through the Connected event.
        /// </summary>
        public void Connect(string projectPath)
        {
            try
            {
                _svnClient = new SvnClient();
                _svnClient.SvnError += SvnClient_SvnError;
                _workspacePath = projectPath;

                _cachedItemsStatus.Clear();
                _checkOutPaths.Clear();

                // Wrapped so that an authentication or forbidden error prompts for credentials and
                // the check is tried once more.
                RetryWithAuthentication(() => NotifyConnectionChanged(false));
            }
            catch
            {
                Disconnect();
            }
        }
        /// <summary>
        /// Checks repositoryUri out into projectPath, tolerating files already present and skipping
        /// externals, then connects with a full cleanup and update. Unlike the other overload, a
        /// failure disconnects and is rethrown to the caller.
        /// </summary>
        public void Connect(string projectPath, Uri repositoryUri, string userName, string password)
        {
            try
            {
                _workspacePath = projectPath;
                _svnClient = new SvnClient();
                _svnClient.SvnError += SvnClient_SvnError;
                _cachedItemsStatus.Clear();

                var checkOutArgs = new SvnCheckOutArgs() { AllowObstructions = true, IgnoreExternals = true, Depth = SvnDepth.Infinity };

                // Credentials are forced only when a user name is given; otherwise the client's
                // authentication is left as it is.
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    _svnClient.Authentication.ForceCredentials(userName, password);
                }

                SVNClientAction(() => { return _svnClient.CheckOut(new SvnUriTarget(repositoryUri), projectPath, checkOutArgs); });
                // Passing true makes NotifyConnectionChanged run cleanup and GetLatest on the
                // whole workspace before raising Connected.
                NotifyConnectionChanged(true);
            }
            catch
            {
                Disconnect();
                throw;
            }
        }
        /// <summary>
        /// Order matters: cleanup and unlocking need the client and the workspace path, so they run
        /// before Dispose and before the path is cleared. Disconnected is raised on every call,
        /// whether or not a connection existed.
        /// </summary>
        public void Disconnect()
        {
            _checkOutPaths.Clear();
            _cachedItemsStatus.Clear();

            CleanUpWorkspace();
            UnlockUnmodifiedFiles();

            Dispose();

            _workspacePath = null;
            Disconnected(this, new EventArgs());
        }



        /// <summary>
        /// Connected means a client and a path exist and the workspace root's status, possibly from
        /// the cache, is anything but NotVersioned.
        /// </summary>
        public bool IsConnected()
        {
            if (_workspacePath == null || _svnClient == null)
            {
                return false;
            }

            try
            {
                // GetSvnStatus already turns a failed status call into NotVersioned, so a broken
                // session reports false here.
                return GetSvnStatus(_workspacePath) != SvnStatus.NotVersioned;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.ToString());
                return false;
            }
        }
        public void UpdateConnectionStatus()
        {
        }
        /// <summary>
        /// Returns the repository URL of the workspace root, or null when not connected or when the
        /// lookup throws.
        /// </summary>
        public string GetConnectionDetails()
        {
            if (IsConnected())
            {
                try
                {
                    return _svnClient.GetUriFromWorkingCopy(_workspacePath).AbsoluteUri;
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Invalidates the cached status of the path and what lies under it first, so later reads
        /// see the added state. Force and AddParents let already-versioned items and unversioned
        /// parent folders pass without error.
        /// </summary>
        public bool AddItem(string path)
        {
            CheckConnection();
            RemovePathFromCache(path);

            var result = SVNClientAction(() => { return _svnClient.Add(path, new SvnAddArgs() { Depth = SvnDepth.Infinity, Force = true, AddParents = true }); });

            if (result)
            {
                ProjectUpdated(this, new ProjectItemsEventArgs(path, OperationType.Add));
            }

            return result;
        }
        /// <summary>
        /// Cached status is dropped before the delete is scheduled; listeners hear of it only when
        /// the client reports success.
        /// </summary>
        public bool DeleteItem(string path)
        {
            RemovePathFromCache(path);
            var result = SVNClientAction(() => { return _svnClient.Delete(path); });
            if (result)
            {
                ProjectUpdated(this, new ProjectItemsEventArgs(path, OperationType.Delete));
            }

            return result;
        }
        /// <summary>
        /// Makes a file editable by locking it. A path this instance already locked only re-raises
        /// Edit; otherwise the file is brought to the latest revision, any existing lock is
        /// released and a fresh lock is requested. Paths without a repository URI return false.
        /// </summary>
        public bool EditItem(string path)
        {
            CheckConnection();
            if (_cachedItemsStatus.ContainsKey(path) && _cachedItemsStatus[path].Item2)
            {
                ProjectUpdated(this, new ProjectItemsEventArgs(path, OperationType.Edit));
                return true;
            }

            if (_svnClient.GetUriFromWorkingCopy(path) != null)
            {
                GetLatest(path);

                // Releasing first lets a lock already held from this working copy be replaced; a
                // missing lock token or a not-locked error means there was nothing to release.
                try
                {
                    SVNClientAction(() => { return _svnClient.Unlock(path, new SvnUnlockArgs()); });
                }
                catch (SvnException ex) when (ex is SvnClientMissingLockTokenException || ex.SvnErrorCode == SvnErrorCode.SVN_ERR_RA_NOT_LOCKED)
                {
                }

                var result = SVNClientAction(() => { return _svnClient.Lock(path, new SvnLockArgs { Comment = "file locked using UiPath Studio" }); });

                if (result)
                {
                    // Marks the path as locked in the cache, so later EditItem and CanEditItem
                    // calls return true without asking the server.
                    _cachedItemsStatus[path] = new Tuple<SvnStatus, bool>(GetSvnStatus(path), true);
                    ProjectUpdated(this, new ProjectItemsEventArgs(path, OperationType.Edit));
                }

                return result;
            }

            return false;
        }
        public bool MoveItem(string oldPath, string newPath)
        {
            RemovePathFromCache(oldPath);

            // AllowMixedRevisions lets the move run in a working copy at mixed revisions, and
            // CreateParents creates missing target folders.
            var moveArgs = new SvnMoveArgs { AllowMixedRevisions = true, CreateParents = true };
            bool result = SVNClientAction(() => { return _svnClient.Move(oldPath, newPath, moveArgs); });
            if (result)
            {
                ProjectUpdated(this, new ProjectItemMovedEventArgs(oldPath, newPath));
            }

            return result;
        }
        /// <summary>
        /// Updates the path recursively to the latest revision; while it runs, the Notify handler
        /// raises an Update event for each item added, deleted, replaced or updated.
        /// </summary>
        public bool GetLatest(string path)
        {
            CheckConnection();
            var updateArgs = new SvnUpdateArgs
            {
                UpdateParents = true,
                AllowObstructions = true,
                AddsAsModifications = true,
                Depth = SvnDepth.Infinity,
                IgnoreExternals = true
            };

            // Subscribed only around this update so notifications from other client operations are
            // not reported as updates.
            _svnClient.Notify += SvnClient_Notify;
            var result = SVNClientAction(() => { return _svnClient.Update(path, updateArgs); });
            _svnClient.Notify -= SvnClient_Notify;

            // A path the update removed is no longer there to be refreshed.
            if (result && Directory.Exists(path))
            {
                ProjectUpdated(this, new ProjectItemsEventArgs(OperationType.Connect));
            }

            // After every update the workspace root itself (depth Empty) is resolved with merged
            // content, whether or not the update succeeded.
            SVNClientAction(() => { return _svnClient.Resolve(_workspacePath, SvnAccept.Merged); });
            return result;
        }       
        
        /// <summary>
        /// Lists items under the workspace whose content status is neither Normal nor NotVersioned,
        /// so unversioned files never appear until added. Any failure is swallowed and the changes
        /// gathered so far, often none, are returned.
        /// </summary>
        public IEnumerable<IChange> GetChanges()
        {
            CheckConnection();
            var changes = new List<SVNChange>();
            try
            {
                var statusArgs = new SvnStatusArgs
                {
                    Depth = SvnDepth.Infinity,
                    RetrieveAllEntries = true
                };

                Collection<SvnStatusEventArgs> statuses = new Collection<SvnStatusEventArgs>();
                SVNClientAction(() => { return _svnClient.GetStatus(_workspacePath, statusArgs, out statuses); });

                // For example, an edited versioned file with status Modified is listed, while a
                // new file with status NotVersioned is skipped.
                foreach (var status in statuses.Where(statusEventArgs => statusEventArgs.LocalContentStatus != SvnStatus.Normal && statusEventArgs.LocalContentStatus != SvnStatus.NotVersioned))
                {
                    changes.Add(new SVNChange(status.FullPath, status.LocalContentStatus, false));
                }
            }
            catch { }

            return changes;
        }
        /// <summary>
        /// Requires a message, releases locks on the chosen paths, then commits them recursively
        /// with KeepLocks false. Returns the new revision; a null commit result or a post-commit
        /// error is raised as an exception.
        /// </summary>
        public long CheckIn(IEnumerable<IChange> changedItems, string commitMessage)
        {
            if (string.IsNullOrEmpty(commitMessage))
            {
                throw new ArgumentException("You must provide a commit message.");
            }

            CheckConnection();


            // Every change must be an SVNChange, as produced by GetChanges, because its
            // LocalItemPath is read directly.
            var selectedpaths = changedItems.Select(change => (change as SVNChange).LocalItemPath).ToList();
            try
            {
                // Statuses change after a commit, so the whole cache is cleared; failures while
                // unlocking do not stop the commit.
                _cachedItemsStatus.Clear();
                UnlockFiles(selectedpaths);
            }
            catch { }

            var commitArgs = new SvnCommitArgs { LogMessage = commitMessage, Depth = SvnDepth.Infinity, KeepLocks = false };
            SvnCommitResult result = null;
            SVNClientAction(() => { return _svnClient.Commit(selectedpaths, commitArgs, out result); });


            if (result == null)
            {
                throw new Exception("No files checked in.");
            }

            if (result.PostCommitError != null)
            {
                throw new Exception(result.PostCommitError);
            }
            
            ProjectUpdated(this, new ProjectItemsEventArgs(selectedpaths, OperationType.CheckIn));
            return result.Revision;
        }

        /// <summary>
        /// Reverts the chosen paths recursively, then releases their locks. On any failure
        /// listeners get a Connect-type update so they reload everything, and the exception is
        /// rethrown.
        /// </summary>
        public bool UndoChanges(IEnumerable<IChange> changedItems)
        {
            CheckConnection();
            try
            {
                var selectedpaths = changedItems.Select(change => ((SVNChange)change).LocalItemPath).ToList();
                var revertArgs = new SvnRevertArgs { Depth = SvnDepth.Infinity };

                _cachedItemsStatus.Clear();
                var r = SVNClientAction(() => { return _svnClient.Revert(selectedpaths, revertArgs); });

                UnlockFiles(selectedpaths);
                ProjectUpdated(this, new ProjectItemsEventArgs(selectedpaths, OperationType.ClearChanges));
                return r;
            }
            catch
            {
                ProjectUpdated(this, new ProjectItemsEventArgs(OperationType.Connect));
                throw;
            }
        }        


        /// <summary>
        /// Mirrors project-level changes into SVN: moves and deletes are applied and edits take a
        /// lock, while adds are ignored. For Edit and Delete only the first affected item is used.
        /// </summary>
        public void OnProjectModified(ProjectOperationEventArgs eventArgs)
        {
            var projectItemsEventArgs = eventArgs as ProjectItemsEventArgs;
            switch (eventArgs.OperationType)
            {
                case OperationType.Move:
                    if (eventArgs is ProjectItemMovedEventArgs projectItemMovedEventArgs)
                    {
                        MoveItem(projectItemMovedEventArgs.OldItem, projectItemMovedEventArgs.NewItem);
                    }
                    break;
                case OperationType.Edit:
                    if (projectItemsEventArgs != null)
                    {
                        EditItem(projectItemsEventArgs.AffectedItems.ElementAt(0));
                    }
                    break;
                case OperationType.Delete:
                    if (projectItemsEventArgs != null)
                    {
                        DeleteItem(projectItemsEventArgs.AffectedItems.ElementAt(0));
                    }
                    break;
                case OperationType.Add:
                    break;
            }
        }
        /// <summary>
        /// Answers true whenever it cannot tell: not connected, already locked by EditItem, or any
        /// exception. It returns false only when GetItemStatus reports CheckedIn.
        /// </summary>
        public bool CanEditItem(string path)
        {
            try
            {
                if (!IsConnected())
                {
                    return true;
                }

                if (_cachedItemsStatus.ContainsKey(path) && _cachedItemsStatus[path].Item2)
                {
                    return true;
                }

                return GetItemStatus(path) != Status.CheckedIn;
            }
            catch
            {
                return true;
            }
        }


        /// <summary>
        /// Returns the full path of every entry from a recursive status of the workspace; a client
        /// exception is traced and yields null.
        /// </summary>
        public IEnumerable<string> GetItems()
        {
            CheckConnection();
            try
            {
                var statusArgs = new SvnStatusArgs
                {
                    Depth = SvnDepth.Infinity,
                    RetrieveAllEntries = true
                };

                Collection<SvnStatusEventArgs> statuses = new Collection<SvnStatusEventArgs>();
                SVNClientAction(() => { return _svnClient.GetStatus(_workspacePath, statusArgs, out statuses); });

                return statuses.Select(s => s.FullPath);
            }
            catch (SvnClientException ex)
            {
                Trace.TraceWarning(ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// True when the path's status, cached or freshly read, is anything but NotVersioned;
        /// errors give false.
        /// </summary>
        public bool ContainsItem(string path)
        {
            try
            {
                return GetSvnStatus(path) != SvnStatus.NotVersioned;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Maps the cached or freshly read SVN node status to the shared Status enum through
        /// ConvertFrom.
        /// </summary>
        public Status GetItemStatus(string path)
        {
            return GetSvnStatus(path).ConvertFrom();
        }


        /// <summary>
        /// Forgets all cached statuses, including lock flags set by EditItem, so the next queries
        /// read the working copy again.
        /// </summary>
        public void Refresh()
        {
            _cachedItemsStatus.Clear();
        }
        /// <summary>
        /// A second call does nothing because the client is set to null after disposal.
        /// </summary>
        public void Dispose()
        {
            if (_svnClient != null)
            {
                _svnClient.SvnError -= SvnClient_SvnError;
                _svnClient.Dispose();
                _svnClient = null;
            }
        }

        #region Code refactoring
        /// <summary>
        /// Authentication failures, connection timeouts and failed session creation are taken as a
        /// lost connection and trigger Disconnect; every error is written to the trace.
        /// </summary>
        private void SvnClient_SvnError(object sender, SvnErrorEventArgs e)
        {
            if (e.Exception.SvnErrorCategory == SvnErrorCategory.Authentication || e.Exception.AprErrorCode == SvnAprErrorCode.SERF_ERROR_CONNECTION_TIMEDOUT ||
                e.Exception.SvnErrorCode == SvnErrorCode.SVN_ERR_RA_CANNOT_CREATE_SESSION || e.Exception is SvnAuthenticationException)
            {
                Disconnect();
            }

            Trace.WriteLine(e.Exception.ToString());
        }
        private void SvnClient_Notify(object sender, SvnNotifyEventArgs e)
        {
            if (e.Action == SvnNotifyAction.UpdateDelete || e.Action == SvnNotifyAction.UpdateReplace || e.Action == SvnNotifyAction.UpdateUpdate ||
                e.Action == SvnNotifyAction.UpdateAdd)
            {
                ProjectUpdated(this, new ProjectItemsEventArgs(e.FullPath, OperationType.Update));
            }
        }

        /// <summary>
        /// Drops the cached entry for the path along with entries that path.IsPathBaseOf matches;
        /// for the workspace root the whole cache is cleared. Null input or no workspace leaves the
        /// cache untouched.
        /// </summary>
        private void RemovePathFromCache(string path)
        {
            if (path == null || _workspacePath == null)
            {
                return;
            }

            if (path.IsPathEqual(_workspacePath))
            {
                _cachedItemsStatus.Clear();
                return;
            }

            try
            {
                // The keys are copied with ToList first, because removing from a dictionary while
                // enumerating it would throw.
                foreach (string key in (from pair in _cachedItemsStatus where path.IsPathBaseOf(pair.Key) || path.IsPathEqual(pair.Key) select pair.Key).ToList())
                {
                    _cachedItemsStatus.Remove(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the action inside a please-wait scope and passes its result through; an exception
        /// leaves the scope closed and propagates.
        /// </summary>
        private bool SVNClientAction(Func<bool> action)
        {
            using (_pleaseWaitService.WaitingScope())
            {
                return action();
            }
        }

        #region Check connection
        /// <summary>
        /// Runs the action; on a forbidden or authentication error it shows a credentials dialog
        /// owned by the main window, and if the user confirms, forces those credentials and runs
        /// the action once more. A cancelled dialog swallows the error, and a second failure
        /// propagates.
        /// </summary>
        private void RetryWithAuthentication(Action action)
        {
            var svnClient = _svnClient;
            var workspacePath = _workspacePath;

            try
            {
                action();
            }
            catch (SvnException ex) when (ex is SvnRepositoryIOForbiddenException || ex is SvnAuthenticationException || ex.RootCause is SvnAuthenticationException)
            {
                var credentialsDialog = new CredentialsDialog();
                credentialsDialog.Owner = System.Windows.Application.Current.MainWindow;
                bool? result = credentialsDialog.ShowDialog();
                if (result == true)
                {
                    // The failed attempt may have gone through Disconnect, which nulls the client
                    // and path, so the values captured before the attempt are put back for the
                    // retry.
                    _svnClient = _svnClient ?? svnClient;
                    _workspacePath = _workspacePath ?? workspacePath;
                    _svnClient?.Authentication.ForceCredentials(credentialsDialog.User, credentialsDialog.Password);
                    action();
                }
            }
        }
        /// <summary>
        /// An unversioned workspace leads to Disconnect; otherwise, when asked, the working copy is
        /// cleaned up and updated before Connected is raised.
        /// </summary>
        private void NotifyConnectionChanged(bool updateFiles = true)
        {
            if (GetSvnStatus(_workspacePath) == SvnStatus.NotVersioned)
            {
                Disconnect();
            }
            else
            {
                if (updateFiles)
                {
                    CleanUpWorkspace();
                    GetLatest(_workspacePath);
                }

                Connected(this, new EventArgs());
            }
        }
        /// <summary>
        /// Guard used by operations that need a live working copy; throws the resource message when
        /// IsConnected is false.
        /// </summary>
        private void CheckConnection()
        {
            if (!IsConnected())
            {
                throw new Exception(Resources.WorkspaceConnectionError);
            }
        }
        #endregion

        #region Update, Unlock
        /// <summary>
        /// Runs svn cleanup on the workspace root to clear interrupted working-copy state; failures
        /// are only traced.
        /// </summary>
        private void CleanUpWorkspace()
        {
            if (_workspacePath == null)
                return;

            try
            {
                var cleanUpArgs = new SvnCleanUpArgs();
                SVNClientAction(() => { return _svnClient.CleanUp(_workspacePath, cleanUpArgs); });
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.ToString());
            }
        }
        /// <summary>
        /// Runs only when the repository is reachable, then walks every non-hidden file in the
        /// workspace and releases the lock on each whose status is CheckedIn. Errors stop the walk
        /// silently.
        /// </summary>
        private void UnlockUnmodifiedFiles()
        {
            if (!CheckSession())
                return;

            try
            {
                foreach (var file in GetFiles(_workspacePath))
                {
                    if (GetItemStatus(file) == Status.CheckedIn)
                        UnlockFile(file);
                }
            }
            catch { }
        }
        /// <summary>
        /// Collects files recursively, skipping hidden files and hidden folders; errors at any
        /// level are swallowed, leaving whatever was gathered.
        /// </summary>
        private IEnumerable<string> GetFiles(string directoryPath)
        {
            var files = new List<string>();

            try
            {
                files = Directory.GetFiles(directoryPath).Where(file => (File.GetAttributes(file) & FileAttributes.Hidden) != FileAttributes.Hidden).ToList();
            }
            catch { }

            try
            {
                var subdirs = Directory.GetDirectories(directoryPath).Where(dir => (new DirectoryInfo(dir).Attributes & FileAttributes.Hidden) != FileAttributes.Hidden);
                foreach (var subDir in subdirs)
                {
                    try
                    {
                        var filesInSubDir = GetFiles(subDir);
                        if (filesInSubDir != null || filesInSubDir.Count() > 0)
                        {
                            files.AddRange(filesInSubDir);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return files;
        }
        /// <summary>
        /// Skipped when not connected or when the path has no repository URI; unlock errors are
        /// ignored.
        /// </summary>
        private void UnlockFile(string path)
        {
            if (!IsConnected() || _svnClient.GetUriFromWorkingCopy(path) == null)
                return;

            try
            {
                SVNClientAction(() => { return _svnClient.Unlock(path, new SvnUnlockArgs()); });
            }
            catch { }
        }
        /// <summary>
        /// Checks server reachability once and then releases the lock of each path in turn.
        /// </summary>
        private void UnlockFiles(List<string> paths)
        {
            if (!CheckSession())
                return;

            foreach (var path in paths)
            {
                UnlockFile(path);
            }
        }
        /// <summary>
        /// Opens a remote session to the workspace's repository URL to confirm the server answers;
        /// any error is traced and gives false.
        /// </summary>
        private bool CheckSession()
        {
            if (!IsConnected())
                return false;

            try
            {
                var uri = _svnClient.GetUriFromWorkingCopy(_workspacePath);
                using (var session = new SvnRemoteSession())
                {
                    return session.Open(uri);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }
        #endregion
        #region Status
        /// <summary>
        /// Returns the cached status if present. Otherwise runs a recursive status on the path and
        /// takes the entry whose full path equals the normalized path; when none matches or the
        /// call throws, the result is NotVersioned.
        /// </summary>
        private SvnStatus GetSvnStatus(string path)
        {
            var status = SvnStatus.NotVersioned;
            if (_cachedItemsStatus.ContainsKey(path))
            {
                return _cachedItemsStatus[path].Item1;
            }

            try
            {
                var statusArgs = new SvnStatusArgs
                {
                    Depth = SvnDepth.Infinity,
                    RetrieveAllEntries = true
                };

                Collection<SvnStatusEventArgs> statuses = new Collection<SvnStatusEventArgs>();
                SVNClientAction(() => { return _svnClient.GetStatus(path, statusArgs, out statuses); });

                var statusResult = statuses.FirstOrDefault(s => s.FullPath != null && s.FullPath.IsPathEqual(SvnTools.GetNormalizedFullPath(path)));

                if (statusResult != null)
                {
                    status = statusResult.LocalNodeStatus;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(ex.ToString());
            }

            // The result is cached with the lock flag false, including a NotVersioned from a
            // failure, and stays until the entry is removed or the cache is cleared.
            _cachedItemsStatus[path] = new Tuple<SvnStatus, bool>(status, false);
            return status;
        }
        #endregion
        #endregion
        #endregion
    }
}
