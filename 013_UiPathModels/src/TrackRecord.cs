/*
 * Flattens workflow tracking records into a plain, serializable form. Each constructor takes one
 * kind of tracking record plus the source file path, fills the shared fields through
 * InitFromRecord, then copies activity details where the record carries them. State comes from an
 * activity state record, is fixed to Faulted for fault propagation, and stays null for the other
 * kinds. Locals starts empty in the record-based constructors and is filled later through
 * AddLocals; the parameterless constructor leaves every field at its default.
 */
using System;
using System.Activities.Tracking;
using System.Collections.Generic;
using System.Linq;

namespace UiPath.Models
{
    public class TrackRecord
    {
        public string RecordType { get; set; }
        public DateTime EventTime { get; set; }
        public long RecordNumber { get; set; }
        public string Level { get; set; }

        /// <summary>
        /// Receiving the process instanceid through ICustomTrackingRecord's data
        /// doesn't work unless the workflow was called with an InvokeWorflow activity.
        /// </summary>
        public Guid InstanceId { get; set; }

        public string ActivityId { get; set; }
        public string ActivityInstanceId { get; set; }
        public string ActivityTypeName { get; set; }
        public string ActivityName { get; set; }
        public string State { get; set; }

        public Dictionary<string, object> Locals { get; set; }

        public string WorkflowFilePath { get; set; }

        /// <summary>
        /// Used for receive the default local ID from ICustomTrackableRecord.
        /// This is available only in the remote process.
        /// InstanceId is used when invokingworkflow.
        /// </summary>
        public Guid TrackingInstaceId { get; set; }

        public TrackRecord()
        {
        }

        public TrackRecord(TrackingRecord record, string sourceFilePath)
        {
            InitFromRecord(record, sourceFilePath);
        }

        public TrackRecord(ActivityStateRecord record, string sourceFilePath)
        {
            InitFromRecord(record, sourceFilePath);
            SetActivityData(record.Activity);
            State = record.State;
        }

        public TrackRecord(FaultPropagationRecord record, string sourceFilePath)
        {
            InitFromRecord(record, sourceFilePath);
            SetActivityData(record.FaultSource);
            State = "Faulted";
        }

        public TrackRecord(CustomTrackingRecord record, string sourceFilePath)
        {
            InitFromRecord(record, sourceFilePath);
            // A record whose event time is the DateTime default gets the local current time
            // instead of the value InitFromRecord copied.
            EventTime = (record.EventTime != default(DateTime)) ? record.EventTime : System.DateTime.Now;
            SetActivityData(record.Activity);
        }

        /// <summary>
        /// Stores each local as its ToString text, or null when the value is null, overwriting an
        /// earlier local with the same key. Locals must already exist, as the record-based
        /// constructors ensure; null or empty input changes nothing.
        /// </summary>
        public void AddLocals(IDictionary<string,object> locals)
        {
            if(locals == null || locals.Count == 0)
            {
                return;
            }

            foreach(var local in locals)
            {
                if(local.Value != null)
                {
                    Locals[local.Key] = local.Value.ToString();
                }
                else
                {
                    Locals[local.Key] = null;
                }
            }
        }

        private void InitFromRecord(TrackingRecord record, string sourceFilePath)
        {
            // Keeps the concrete record class, such as ActivityStateRecord rather than the
            // TrackingRecord base, as an assembly-qualified name.
            RecordType = record.GetType().AssemblyQualifiedName;
            EventTime = record.EventTime;
            RecordNumber = record.RecordNumber;
            Level = record.Level.ToString();
            InstanceId = record.InstanceId;
            Locals = new Dictionary<string, object>();
            WorkflowFilePath = sourceFilePath;
        }

        private void SetActivityData(ActivityInfo actInfo)
        {
            // A null ActivityInfo leaves the four activity fields null.
            if (actInfo == null)
            {
                return;
            }
            ActivityId = actInfo.Id;
            ActivityInstanceId = actInfo.InstanceId;
            ActivityTypeName = actInfo.TypeName;
            ActivityName = actInfo.Name;
        }
    }
}
