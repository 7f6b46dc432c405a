/*
 * Event arguments carrying the tasks from applied sweeps and the ids of retired tasks.
 */
using System;
using System.Collections.Generic;

namespace MyPA
{
    public sealed class SweepsAppliedEventArgs : EventArgs
    {
        public SweepsAppliedEventArgs(
            IReadOnlyList<OutlookTask> tasks,
            IReadOnlyList<string> retiredTaskIds = null)
        {
            // Null arguments become empty lists, so handlers never see null.
            Tasks = tasks ?? Array.Empty<OutlookTask>();
            RetiredTaskIds = retiredTaskIds ?? Array.Empty<string>();
        }

        public IReadOnlyList<OutlookTask> Tasks { get; }

        public IReadOnlyList<string> RetiredTaskIds { get; }
    }
}
