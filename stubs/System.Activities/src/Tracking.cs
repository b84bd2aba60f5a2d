// Stands in at run time for the tracking records of System.Activities (absent from Mono), so that
// types built on them (the tracking record the executor reports) load; no workflow produces them.
using System.Diagnostics;

namespace System.Activities.Tracking
{
    public abstract class TrackingRecord
    {
        public Guid InstanceId { get; protected set; }
        public long RecordNumber { get; protected set; }
        public DateTime EventTime { get; protected set; }
        public TraceLevel Level { get; protected set; }
    }

    public sealed class ActivityInfo
    {
        public string Id { get; private set; }
        public string InstanceId { get; private set; }
        public string Name { get; private set; }
        public string TypeName { get; private set; }
    }

    public sealed class ActivityStateRecord : TrackingRecord
    {
        public ActivityInfo Activity { get; private set; }
        public string State { get; private set; }
    }

    public sealed class FaultPropagationRecord : TrackingRecord
    {
        public ActivityInfo FaultSource { get; private set; }
    }

    public class CustomTrackingRecord : TrackingRecord
    {
        public ActivityInfo Activity { get; private set; }
    }
}
