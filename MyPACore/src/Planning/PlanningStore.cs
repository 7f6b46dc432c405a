/*
 * Holds the data shapes the planning store exchanges: cached Outlook items with local-edit
 * tracking, change notifications and versioned snapshots. The event-args and snapshot constructors
 * replace null lists with empty arrays, so readers never need a null check.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WinTask = System.Threading.Tasks.Task;

namespace MyPA.Planning
{
    /// <summary>
    /// New entries start with LocalRevision 0, so they report no pending local change until
    /// revision tracking sets a nonzero value.
    /// </summary>
    public sealed class StoreEntry<T> where T : class
    {
        public StoreEntry(string entryId, T value, DateTime outlookLastModified)
        {
            EntryId = entryId;
            Value = value;
            OutlookLastModified = outlookLastModified;
        }

        public string EntryId { get; internal set; }
        public T Value { get; internal set; }
        public DateTime OutlookLastModified { get; internal set; }
        public DateTime LocalEditAt { get; internal set; }
        public long LocalRevision { get; internal set; }
        /// <summary>
        /// Any nonzero revision counts as pending, including negative values.
        /// </summary>
        public bool HasPendingLocalChange => LocalRevision != 0;
    }

    public sealed class StoreChangedEventArgs : EventArgs
    {
        public StoreChangedEventArgs(IReadOnlyList<string> taskIds, IReadOnlyList<string> appointmentIds, ChangeImpact impact, ChangeOrigin origin)
        {
            // A null list becomes an empty array, so Count and iteration stay valid.
            TaskIds = taskIds ?? Array.Empty<string>();
            AppointmentIds = appointmentIds ?? Array.Empty<string>();
            Impact = impact;
            Origin = origin;
        }

        public IReadOnlyList<string> TaskIds { get; }
        public IReadOnlyList<string> AppointmentIds { get; }
        public ChangeImpact Impact { get; }
        public ChangeOrigin Origin { get; }
        /// <summary>
        /// Adds the two list lengths without removing duplicates. For example, 2 task ids and 3
        /// appointment ids give 5.
        /// </summary>
        public int Count => TaskIds.Count + AppointmentIds.Count;
    }

    public sealed class PlanningSnapshot
    {
        public PlanningSnapshot(long version, IReadOnlyList<OutlookTask> tasks, IReadOnlyList<OutlookAppointment> appointments)
        {
            Version = version;
            Tasks = tasks ?? Array.Empty<OutlookTask>();
            Appointments = appointments ?? Array.Empty<OutlookAppointment>();
        }

        public long Version { get; }
        public IReadOnlyList<OutlookTask> Tasks { get; }
        public IReadOnlyList<OutlookAppointment> Appointments { get; }
    }
}
