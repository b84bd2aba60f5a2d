// Stands in at run time for System.Activities' Activity (absent from Mono), so that types holding
// activities (the recorder's recorded steps) load; no activity is built or run here.
namespace System.Activities
{
    public abstract class Activity
    {
    }
}
