/*
 * Turns the age of the plan's last update into a short label, and says whether it is stale or why
 * it is paused. IsStale and PauseReason both take the pause, so a paused plan shows its reason and
 * is never flagged as old, while For looks only at the two times.
 */
using System;

namespace MyPA.Tasks
{
    public static class LastUpdatedLabel
    {
        public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(1);

        /// <summary>
        /// Why the plan is not being updated, as a person would want to read it -
        /// or <c>null</c> when it is not paused.
        /// </summary>
        public static string PauseReason(ReplanPause pause)
        {
            // Any pause other than TaskTimer and OutOfHours, None included, gives null.
            switch (pause)
            {
                case ReplanPause.TaskTimer:
                    return "Paused while a timer runs - the plan updates when it stops.";

                case ReplanPause.OutOfHours:
                    return "Paused outside working hours - the plan updates again when your working day starts.";

                default:
                    return null;
            }
        }

        /// <remarks>
        /// A paused plan is never stale.
        /// </remarks>
        public static bool IsStale(DateTime timestamp, DateTime now, ReplanPause pause) =>
            pause == ReplanPause.None && now - timestamp > StaleAfter;

        public static string For(DateTime timestamp, DateTime now)
        {
            var age = now - timestamp;

            if (age < TimeSpan.FromMinutes(1)) return "Last updated just now";
            if (age < TimeSpan.FromHours(1))
            {
                // Floored, so an age of 119 seconds reads "1 minute ago".
                var minutes = (int)Math.Floor(age.TotalMinutes);
                return $"Last updated {minutes} {(minutes == 1 ? "minute" : "minutes")} ago";
            }

            // Past an hour, hours show only within the same calendar day: updated at 23:30 and
            // read at 01:00 gives "yesterday", not "1 hour ago".
            if (timestamp.Date == now.Date)
            {
                var hours = (int)Math.Floor(age.TotalHours);
                return $"Last updated {hours} {(hours == 1 ? "hour" : "hours")} ago";
            }

            if (timestamp.Date == now.Date.AddDays(-1)) return "Last updated yesterday";
            return "Not recently updated";
        }
    }
}
