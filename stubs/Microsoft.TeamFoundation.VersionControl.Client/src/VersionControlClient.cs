// Stands in for the TFS client's Microsoft.TeamFoundation.VersionControl.Client assembly (not
// served). No Team Foundation Server is reachable here: no local folder is mapped to a workspace,
// and a server or workspace object is never handed out (TfsConnection.GetService fails first), so
// their members only say so. Pending changes are plain values.
using System;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    [Flags]
    public enum ChangeType { None = 1, Add = 2, Edit = 4, Encoding = 8, Rename = 16, Delete = 32, Undelete = 64, Branch = 128, Merge = 256, Lock = 512 }
    public enum RecursionType { None, OneLevel, Full }
    [Flags]
    public enum GetOptions { None = 0, Overwrite = 1, GetAll = 2, Preview = 4 }
    public enum LockLevel { None, CheckIn, CheckOut, Unchanged }
    public enum DeletedState { NonDeleted, Deleted, Any }
    public enum ItemType { Any, Folder, File }
    public enum WorkspaceLocation { Server, Local }
    public enum OperationStatus { Getting, Replacing, Deleting, Conflict, SourceWritable, TargetLocalPending, TargetWritable }

    public class PendingChange
    {
        public PendingChange(ChangeType changeType, string localItem, string sourceServerItem = null)
        {
            ChangeType = changeType;
            LocalItem = localItem;
            SourceServerItem = sourceServerItem;
        }

        public ChangeType ChangeType { get; }
        public string LocalItem { get; }
        public string SourceServerItem { get; }
        public string FileName => System.IO.Path.GetFileName(LocalItem ?? SourceServerItem);
        public bool IsAdd => ChangeType.HasFlag(ChangeType.Add);
        public bool IsEdit => ChangeType.HasFlag(ChangeType.Edit);
        public bool IsDelete => ChangeType.HasFlag(ChangeType.Delete);
        public bool IsRename => ChangeType.HasFlag(ChangeType.Rename);
        public bool IsLock => ChangeType.HasFlag(ChangeType.Lock);
    }

    public class Failure
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string GetFormattedMessage() => Message;
    }

    public class VersionSpec
    {
        public static VersionSpec Latest { get; } = new VersionSpec();
    }

    public class GetRequest
    {
        /// <summary>
        /// In this stub the arguments are dropped, so a request carries no item, recursion or
        /// version, unlike the TFS class, which keeps them for the get.
        /// </summary>
        public GetRequest(string item, RecursionType recursionType, VersionSpec versionSpec) { }
    }

    public class GetStatus
    {
        public int NumFailures { get; set; }
        public int NumFiles { get; set; }
        public bool NoActionNeeded { get; set; }
        /// <summary>
        /// Always empty in this stub, even when NumFailures is above zero; the TFS client returns
        /// the failures of the get.
        /// </summary>
        public Failure[] GetFailures() => new Failure[0];
    }

    public class Item { public string ServerItem { get; set; } }
    public class ItemSet { public Item[] Items { get; set; } = new Item[0]; }
    public class WorkingFolder { }
    public class TeamProject
    {
        public string Name { get; set; }
        public TfsTeamProjectCollection TeamProjectCollection { get; set; }
    }

    public class WorkspaceInfo
    {
        public Uri ServerUri { get; set; }
        public string Name { get; set; }
        public string OwnerName { get; set; }
    }

    public class Workstation
    {
        public static Workstation Current { get; } = new Workstation();

        /// <summary>No workspace is cached on this machine, so no folder is mapped.</summary>
        public WorkspaceInfo GetLocalWorkspaceInfo(string localPath) => null;
    }

    public class CreateWorkspaceParameters
    {
        public CreateWorkspaceParameters(string workspaceName) => WorkspaceName = workspaceName;
        public string WorkspaceName { get; }
        public WorkspaceLocation Location { get; set; }
        public string OwnerName { get; set; }
    }

    public class ExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public Failure Failure { get; set; }
    }
    public class OperationEventArgs : EventArgs { }
    public class WorkspaceEventArgs : EventArgs { }
    public class GettingEventArgs : EventArgs
    {
        public OperationStatus Status { get; set; }
        public string SourceLocalItem { get; set; }
    }
    public delegate void ExceptionEventHandler(object sender, ExceptionEventArgs e);
    public delegate void OperationEventHandler(object sender, OperationEventArgs e);
    public delegate void WorkspaceEventHandler(object sender, WorkspaceEventArgs e);
    public delegate void GettingEventHandler(object sender, GettingEventArgs e);

    public class VersionControlServer
    {
        internal VersionControlServer() { }
        internal static Exception Unreachable() => new InvalidOperationException("No Team Foundation Server is reachable.");

        /// <summary>
        /// Nothing in this stub raises these events, unlike the TFS client, which raises them
        /// around its server operations.
        /// </summary>
        public event ExceptionEventHandler NonFatalError;
        public event OperationEventHandler OperationStarting;
        public event OperationEventHandler OperationFinished;
        public event WorkspaceEventHandler PendingChangesChanged;
        public event GettingEventHandler Getting;

        public string AuthorizedUser => throw Unreachable();
        public Workspace GetWorkspace(string workspaceName, string workspaceOwner) => throw Unreachable();
        public Workspace CreateWorkspace(CreateWorkspaceParameters parameters) => throw Unreachable();
        public ItemSet GetItems(string path, VersionSpec version, RecursionType recursion, DeletedState deletedState, ItemType itemType) => throw Unreachable();
    }

    public class Workspace
    {
        internal Workspace() { }
        private static Exception Unreachable() => VersionControlServer.Unreachable();

        public VersionControlServer VersionControlServer => throw Unreachable();
        public bool IsLocalPathMapped(string localPath) => throw Unreachable();
        public void Map(string serverPath, string localPath) => throw Unreachable();
        public void Refresh() => throw Unreachable();
        public bool Delete() => throw Unreachable();
        public TeamProject GetTeamProjectForLocalPath(string localPath) => throw Unreachable();
        public WorkingFolder GetWorkingFolderForLocalItem(string localItem) => throw Unreachable();
        public void DeleteMapping(WorkingFolder workingFolder) => throw Unreachable();
        public string TryGetLocalItemForServerItem(string serverItem) => throw Unreachable();
        public GetStatus Get(GetRequest request, GetOptions options) => throw Unreachable();
        public PendingChange[] GetPendingChanges() => throw Unreachable();
        public PendingChange[] GetPendingChanges(string item) => throw Unreachable();
        public int PendAdd(string path, bool recursive) => throw Unreachable();
        public int PendDelete(string[] paths, RecursionType recursion, LockLevel lockLevel, bool detectPendingChanges) => throw Unreachable();
        public int PendEdit(string[] paths, RecursionType recursion, string fileType, LockLevel lockLevel) => throw Unreachable();
        public int PendRename(string oldPath, string newPath, LockLevel lockLevel, bool updateDisk, bool detectPendingChanges) => throw Unreachable();
        public int CheckIn(PendingChange[] changes, string comment) => throw Unreachable();
        public int Undo(PendingChange[] changes) => throw Unreachable();
    }
}
