using MyPA.Planning;

using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// What an allocation pass could not plan, as task ids, plus the number of
    /// days left unplanned. Ids are compared case-insensitively and counted
    /// once each.
    /// </summary>
    public sealed class PlanAlerts
    {
        public static readonly PlanAlerts None = new PlanAlerts(
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            0);

        public PlanAlerts(
            IReadOnlyList<string> outOfTimeIds,
            IReadOnlyList<string> needsReviewIds,
            IReadOnlyList<string> noDurationIds,
            int unplannedDayCount)
        {
            OutOfTimeIds = outOfTimeIds ?? Array.Empty<string>();
            NeedsReviewIds = needsReviewIds ?? Array.Empty<string>();
            NoDurationIds = noDurationIds ?? Array.Empty<string>();
            // A negative day count is stored as 0.
            UnplannedDayCount = Math.Max(0, unplannedDayCount);
        }

        /// <summary>Tasks the pass found no time for.</summary>
        public IReadOnlyList<string> OutOfTimeIds { get; }

        /// <summary>Tasks that need review and have an estimate.</summary>
        public IReadOnlyList<string> NeedsReviewIds { get; }

        /// <summary>Tasks that need review and have no estimate yet.</summary>
        public IReadOnlyList<string> NoDurationIds { get; }

        /// <summary>The number of days left unplanned.</summary>
        public int UnplannedDayCount { get; }

        /// <summary>Everything the alerts count.</summary>
        public int Total => OutOfTimeIds.Count + NeedsReviewIds.Count + NoDurationIds.Count + UnplannedDayCount;

        /// <summary>Everything but the tasks waiting for an estimate.</summary>
        public int Interrupting => OutOfTimeIds.Count + NeedsReviewIds.Count + UnplannedDayCount;

        /// <summary>The tasks alone, without the unplanned days.</summary>
        public int OnTheBoard => OutOfTimeIds.Count + NeedsReviewIds.Count + NoDurationIds.Count;

        public bool Any => Total > 0;

        /// <summary>
        /// Builds the alerts from a pass's own account of itself. The tasks that
        /// need review are split by whether they have an estimate.
        /// </summary>
        public static PlanAlerts From(IEnumerable<OutlookTask> outOfTime, IEnumerable<OutlookTask> needsReview, int unplannedDayCount)
        {
            IReadOnlyList<string> outIds = Ids(outOfTime);
            // Nulls and tasks without an id are dropped before splitting, so they count in neither
            // review list.
            List<OutlookTask> waiting = (needsReview ?? Enumerable.Empty<OutlookTask>())
                .Where(t => t != null && !string.IsNullOrEmpty(t.Id))
                .ToList();

            return new PlanAlerts(
                outIds,
                Ids(waiting.Where(t => t.EstimatedMinutes > 0)),
                Ids(waiting.Where(t => t.EstimatedMinutes <= 0)),
                unplannedDayCount);
        }

        private static IReadOnlyList<string> Ids(IEnumerable<OutlookTask> tasks)
        {
            return (tasks ?? Enumerable.Empty<OutlookTask>())
                .Where(t => t != null && !string.IsNullOrEmpty(t.Id))
                .Select(t => t.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
