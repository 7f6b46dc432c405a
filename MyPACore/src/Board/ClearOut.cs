/*
 * Picks the board items dated before a cutoff day so they can be cleared out. BoardClearOut.Select
 * dates each item by its creation date, or by its completion date when asked, and falls back to
 * the last-modified date. It splits the items dated before the cutoff into ordinary tasks and
 * email tasks. It returns them in an immutable ClearOutSelection, together with the number of
 * undated items and the oldest date it saw.
 */
using System;
using System.Collections.Generic;

namespace MyPA.Board
{
    public sealed class ClearOutSelection
    {
        internal ClearOutSelection(
            IReadOnlyList<OutlookTask> tasks,
            IReadOnlyList<OutlookTask> messages,
            bool anyIncomplete,
            int undated = 0,
            DateTime? oldest = null)
        {
            // Null lists become empty arrays, so Total and Any never meet null.
            Tasks = tasks ?? Array.Empty<OutlookTask>();
            Messages = messages ?? Array.Empty<OutlookTask>();
            AnyIncomplete = anyIncomplete;
            Undated = undated;
            Oldest = oldest;
        }

        /// <summary>
        /// Counts items for which neither candidate date passed Normalize; such items are never
        /// selected.
        /// </summary>
        public int Undated { get; }
        /// <summary>
        /// Earliest usable date among all dated items, whether selected or not; null when no item
        /// had one.
        /// </summary>
        public DateTime? Oldest { get; }

        /// <summary>
        /// Returned by Select when it gets no sequence at all.
        /// </summary>
        public static readonly ClearOutSelection Empty =
            new ClearOutSelection(Array.Empty<OutlookTask>(), Array.Empty<OutlookTask>(), false);

        public IReadOnlyList<OutlookTask> Tasks { get; }
        public IReadOnlyList<OutlookTask> Messages { get; }

        /// <summary>
        /// True when at least one selected item has a status other than StatusComplete.
        /// </summary>
        public bool AnyIncomplete { get; }

        public int Total => Tasks.Count + Messages.Count;

        public bool Any => Total > 0;
    }

    public static class BoardClearOut
    {
        private const int StatusComplete = 2;

        public static ClearOutSelection Select(
            IEnumerable<OutlookTask> tasks,
            DateTime cutoff,
            bool byCompletion = false)
        {
            if (tasks == null) return ClearOutSelection.Empty;

            // Only the day counts. For a cutoff in the afternoon of some day, an item dated that
            // same day is kept and an item dated the day before is selected.
            DateTime boundary = cutoff.Date;

            var selectedTasks = new List<OutlookTask>();
            var selectedMessages = new List<OutlookTask>();
            bool anyIncomplete = false;
            int undated = 0;
            DateTime? oldest = null;

            foreach (OutlookTask task in tasks)
            {
                // Items without an Id are dropped without being counted as undated.
                if (task == null || string.IsNullOrEmpty(task.Id)) continue;

                DateTime? age = byCompletion ? CompletedAgeOf(task) : AgeOf(task);
                if (!age.HasValue)
                {
                    undated++;
                    continue;
                }

                // The oldest date is tracked before the cutoff test, so it also covers items that
                // are not selected.
                if (!oldest.HasValue || age.Value < oldest.Value) oldest = age.Value;

                if (age.Value >= boundary) continue;

                if (BoardTaskFilter.IsEmailTask(task)) selectedMessages.Add(task);
                else selectedTasks.Add(task);

                if (task.Status != StatusComplete) anyIncomplete = true;
            }

            return new ClearOutSelection(selectedTasks, selectedMessages, anyIncomplete, undated, oldest);
        }

        internal static DateTime? CompletedAgeOf(OutlookTask task)
        {
            if (task == null) return null;
            // A missing completion date becomes MinValue, which Normalize rejects, so the
            // last-modified date is used instead.
            return Normalize(task.DateCompleted ?? DateTime.MinValue) ?? Normalize(task.LastModified);
        }

        internal static DateTime? AgeOf(OutlookTask task)
        {
            if (task == null) return null;
            return Normalize(task.CreatedDate) ?? Normalize(task.LastModified);
        }

        private static DateTime? Normalize(DateTime value)
        {
            // Dates outside the years 1900 to 2099 count as unset, and the time of day is dropped
            // so comparisons are by day.
            if (value == DateTime.MinValue || value.Year < 1900 || value.Year >= 2100) return null;
            return value.Date;
        }
    }
}
