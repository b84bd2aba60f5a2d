/*
 * Collects the audit entries produced during one audited operation and writes them, with an
 * AuditorInfo record, to an IAuditStore. Calls run in order: Begin optionally restarts the timer,
 * InsertEntries runs any number of times, then Commit saves. InsertEntries merges entries that
 * refer to the same entity, so each entity appears at most once per commit. Commit records the
 * elapsed milliseconds and copies the entity id and display name from the entries into Info. It
 * then clears the list, so a later Commit saves only entries added since.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UiPath.Application.Interfaces;
using UiPath.Core.Audit;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Enums;

namespace UiPath.Application.Audit
{
    public class Auditor : IAuditor
    {
        private readonly IAuditStore _auditStore;
        private readonly Stopwatch _stopWatch;
        private readonly List<AuditorEntry> _entries;

        public AuditorInfo Info { get; }

        public IAuditorConfiguration Configuration { get; }

        public string Id { get; }

        /// <summary>
        /// Id is a fresh GUID for each auditor instance and is independent of Info.Id, which the
        /// store assigns. The stopwatch starts here, so without Begin the duration also counts the
        /// time before the operation began.
        /// </summary>
        public Auditor(AuditorInfo info, IAuditorConfiguration config, IAuditStore auditStore)
        {
            Id = Guid.NewGuid().ToString();
            Info = info;
            Configuration = config;
            _stopWatch = Stopwatch.StartNew();
            _entries = new List<AuditorEntry>();
            _auditStore = auditStore;
        }

        public void Begin()
        {
            _stopWatch.Restart();
        }

        public void InsertEntries(IEnumerable<AuditorEntry> entries)
        {
            foreach (var entry in entries)
            {
                // A match needs a non-null EntityId and equal EntityName, so entries without an
                // EntityId are never merged and are always appended.
                var existing = _entries.FirstOrDefault(x => x.EntityId.HasValue && x.EntityId == entry.EntityId && x.EntityName == entry.EntityName);
                if (existing != null)
                {
                    // the entity audit status is not changed if it has no changes
                    if (entry.Action == AuditAction.None)
                    {
                        continue;
                    }
                    // changed deleted entity audit status to deleted
                    if (entry.Action == AuditAction.Delete)
                    {
                        // Delete overrides any earlier action; other actions replace the existing
                        // one only when it is None.
                        existing.Action = AuditAction.Delete;
                    }
                    else if (existing.Action == AuditAction.None)
                    {
                        // For example, an existing Update followed by an incoming Create stays
                        // Update, and an existing None followed by an incoming Update becomes
                        // Update.
                        existing.Action = entry.Action;
                    }
                    // add changed tracked properties
                    foreach (var key in entry.Values.Keys)
                    {
                        // Values for the same key are overwritten, so the last inserted entry wins
                        // for each property.
                        if (existing.Values.ContainsKey(key))
                        {
                            existing.Values[key] = entry.Values[key];
                        }
                        else
                        {
                            existing.Values.Add(key, entry.Values[key]);
                        }
                    }
                }
                else
                {
                    // The entry object itself is stored, so later merges change that
                    // caller-supplied object.
                    _entries.Add(entry);
                }
            }
        }

        public void Commit()
        {
            // at least one entry or persist Info
            if (!_entries.Any() && !Info.PersistWithoutChanges)
            {
                return;
            }

            _stopWatch.Stop();
            // Convert.ToInt32 throws OverflowException if the elapsed milliseconds exceed
            // int.MaxValue, roughly 24.8 days.
            Info.ExecutionDuration = Convert.ToInt32(_stopWatch.ElapsedMilliseconds);
            SetEntityIdAndDisplayName();

            // The first commit inserts Info and keeps the id the store returns, and later commits
            // update that same record, so Info.Id is set before entries are inserted.
            if (!Info.Id.HasValue)
            {
                Info.Id = _auditStore.InsertInfo(Info);
            }
            else
            {
                _auditStore.UpdateInfo(Info);
            }
            _auditStore.InsertEntries(_entries, Info.Id.Value);
            // After clearing, a second Commit with no new entries returns early unless
            // PersistWithoutChanges is set.
            _entries.Clear();
        }

        private void SetEntityIdAndDisplayName()
        {
            if (!_entries.Any())
            {
                return;
            }

            //Set entity id
            var entity = _entries.FirstOrDefault(x => x.IsPrimary);
            // Only the first primary entry is used, and if none exists, Info.EntityId keeps its
            // earlier value.
            if (entity != null)
            {
                Info.EntityId = entity.EntityId;
            }

            //Set display name
            var displayEntry = _entries.FirstOrDefault(x => !String.IsNullOrEmpty(x.DisplayName));
            // The first entry with a non-empty display name wins, for example over a primary entry
            // that has none.
            if (displayEntry != null)
            {
                Info.DisplayName = displayEntry.DisplayName;
            }
        }
    }
}
