// Stands in at run time for System.Activities (Windows Workflow Foundation, absent from Mono):
// only the instance state that job completions carry.
namespace System.Activities
{
    public enum ActivityInstanceState
    {
        Executing,
        Closed,
        Canceled,
        Faulted
    }
}
