/*
 * Tests the source-control helpers without any server. It covers the path string extensions, how
 * pending-change types map to an item status, and how SharpSvn working-copy states map to a change
 * status. It also covers how the TFS source control behaves on an unmapped folder and on an
 * unreachable server. The last test swaps in a counting please-wait service to check that every
 * status pushed is popped again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Catel.IoC;
using Catel.Services;
using Microsoft.TeamFoundation.VersionControl.Client;
using UiPath.Project.SourceControl;
using Xunit;

// One test at a time: the test host crashed now and then with the source control tests beside the
// project file system's watcher tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UiPath.Project.Tests
{
    /// <summary>
    /// Source control: the path rules both systems rest on, the TFS status of an item, and the TFS
    /// workspace's connection rules (no Team Foundation Server is reachable here).
    /// </summary>
    public class SourceControlTests
    {
        /// <summary>
        /// Counts open Push calls, so 0 at the end means every Push was matched by a Pop.
        /// </summary>
        private class PleaseWait : IPleaseWaitService
        {
            public int Shown;
            public void Push(string status = "") => Shown++;
            public void Pop() => Shown--;
        }

        [Fact]
        public void PathRules_IgnoreCaseAndTrailingSeparator_AndBaseMeansStrictlyUnder()
        {
            var root = Path.Combine(Path.GetTempPath(), "Proj");
            // Paths compare equal despite case and a trailing separator.
            Assert.True(root.IsPathEqual(root.ToUpperInvariant() + Path.DirectorySeparatorChar));
            Assert.True(root.IsPathBaseOf(Path.Combine(root, "Sub", "Main.xaml")));
            // A base must be strictly above: the path itself is not its own base, and a sibling
            // like "Proj2" isn't either, even though it shares the text prefix.
            Assert.False(root.IsPathBaseOf(root));
            Assert.False(root.IsPathBaseOf(root + "2"));
            // Called on a null string, the extension returns false rather than throwing.
            Assert.False(((string)null).IsPathEqual(root));
        }

        [Fact]
        public void TfsItemStatus_FollowsAddRenameEditOrder()
        {
            // Builds an item with a pending change of the given type, or none when null, and reads
            // its status.
            Status Of(ChangeType? type) => (type == null ? new TFSItem("a") : new TFSItem("a", new PendingChange(type.Value, "a"))).GetStatus();

            // Add wins over Edit, and Rename wins over Edit; a lone Delete reports CheckedIn, the
            // same as no pending change.
            Assert.Equal(Status.Added, Of(ChangeType.Add | ChangeType.Edit));
            Assert.Equal(Status.Renamed, Of(ChangeType.Rename | ChangeType.Edit));
            Assert.Equal(Status.LockedForEdit, Of(ChangeType.Edit));
            Assert.Equal(Status.CheckedIn, Of(ChangeType.Delete));
            Assert.Equal(Status.CheckedIn, Of(null));
        }

        [Fact]
        public void SvnChange_MapsTheWorkingCopyStatus_AndNotesALock()
        {
            Status Of(SharpSvn.SvnStatus status) => new SVNChange("a", status).Status;

            Assert.Equal(Status.CheckedIn, Of(SharpSvn.SvnStatus.Normal));
            Assert.Equal(Status.Deleted, Of(SharpSvn.SvnStatus.Missing));
            Assert.Equal(Status.Conflicted, Of(SharpSvn.SvnStatus.Merged));
            Assert.Equal(Status.Modified, Of(SharpSvn.SvnStatus.Replaced));
            Assert.Equal(Status.None, Of(SharpSvn.SvnStatus.External));
            Assert.Equal(Status.Conflicted, Of(SharpSvn.SvnStatus.Obstructed));
            // The lock flag appends ", Locked" to the status text in Description.
            Assert.Equal("Modified, Locked", new SVNChange("a", SharpSvn.SvnStatus.Modified, true).Description);
        }

        [Fact]
        public void Tfs_UnmappedFolderStaysDisconnected_AndAnUnreachableServerDisconnectsAndThrows()
        {
            var wait = new PleaseWait();
            // Registered in Catel's default locator so the TFS code resolves this counting
            // instance.
            ServiceLocator.Default.RegisterInstance<IPleaseWaitService>(wait);
            var tfs = new TFSSourceControl();
            var events = new List<string>();
            tfs.Connected += (s, e) => events.Add("connected");
            tfs.Disconnected += (s, e) => events.Add("disconnected");
            // The temp folder is expected to be mapped to no workspace.
            var folder = Path.GetTempPath();

            // On an unmapped folder, Connect raises no event and stays disconnected. Items are
            // still editable with status None, there are no workspace items, and GetChanges
            // throws.
            tfs.Connect(folder);
            Assert.False(tfs.IsConnected());
            Assert.Empty(events);
            Assert.True(tfs.CanEditItem(folder));
            Assert.Equal(Status.None, tfs.GetItemStatus(folder));
            Assert.Null(tfs.WorkspaceItems);
            Assert.Equal("The project is not connected to a source control workspace",
                Assert.Throws<Exception>(() => tfs.GetChanges()).Message);
            Assert.False(TFSSourceControl.IsPathMapped(folder));

            // No server listens at this address: ConnectToProject throws InvalidOperationException
            // and raises Disconnected but never Connected.
            Assert.Throws<InvalidOperationException>(() => tfs.ConnectToProject(folder, "Billing", new Uri("http://127.0.0.1:8080/tfs/Default")));
            Assert.Contains("disconnected", events);
            Assert.DoesNotContain("connected", events);
            Assert.Equal(0, wait.Shown);
        }
    }
}
