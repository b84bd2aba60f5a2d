/*
 * Lists the operation kinds carried by ProjectOperationEventArgs, so handlers can branch on them.
 * ProjectItemMovedEventArgs always reports Move.
 */
namespace UiPath.Project.SourceControl
{
    public enum OperationType
    {
        Add,
        Remove,
        Move,
        Edit,
        Commit,
        Undo,
        Get,
        Refresh,
        Delete,
        Connect,
        CheckIn,
        ClearChanges,
        Update,
        New,
        ServerFiles,
        UndoChanges,
        ServerChanges,
        UndoCheckOut,
        Recycle,
        AfterAdd,
        AfterRemove,
        AfterMove,
        AfterUpdate,
        AfterUndoChanges,
        AfterResolve,
        AfterDelete,
        AfterCheckout,
        AfterCheckin
    }
}
