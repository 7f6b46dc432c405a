using System;
using System.Collections.Generic;

namespace MyPA.Planning
{
    /// <summary>
    /// The result of a planning pass, decided once and shared between the planner's summary
    /// and the main window's status line, so both give the same answer.
    ///
    /// Nothing here touches Outlook.
    /// </summary>
    public sealed class PlanOutcome
    {
        private PlanOutcome(bool isWarning, string headline, string summary)
        {
            IsWarning = isWarning;
            Headline = headline;
            Summary = summary;
        }

        /// <summary>Whether the outcome is a warning rather than a plain success.</summary>
        public bool IsWarning { get; }

        /// <summary>
        /// The named reasons, e.g. "3 tasks could not be planned out in full.
        /// 1 task with no time needed set."
        /// </summary>
        public string Headline { get; }

        /// <summary>What was scheduled - the part that is not in question.</summary>
        public string Summary { get; }

        public static PlanOutcome For(
            bool hasAnyTasks,
            bool hasTasksWithDuration,
            PlanAlerts alerts,
            int scheduledTaskCount,
            int scheduledMinutes,
            int unscheduledDueTodayOrOverdueCount)
        {
            // A null alerts object is read as having no alerts, so the counts below never
            // dereference null.
            alerts = alerts ?? PlanAlerts.None;

            if (!hasAnyTasks)
            {
                return new PlanOutcome(
                    false,
                    "MyPA is set up and watching for work.",
                    "Flag an email or add a task, say how long it will take, and MyPA will find time for it in your calendar.");
            }

            // With tasks but none carrying a duration, nothing could be planned, so this is a
            // warning before any summary is built.
            if (!hasTasksWithDuration)
            {
                int noDuration = alerts.NoDurationIds.Count;
                return new PlanOutcome(
                    true,
                    noDuration > 0 ? Tasks(noDuration) + " with no time needed set." : "No tasks have the time needed set.",
                    "MyPA needs to know how long a task will take before it can find time for it. Set Time Needed from the MyPA tab, or in the Planner.");
            }

            string summary =
                "Planned out " + Tasks(scheduledTaskCount) +
                " totalling " + Hours(scheduledMinutes) + ".";

            // Only out-of-time tasks turn the outcome into a warning; tasks without a duration are
            // named in the headline only when it is already a warning.
            if (alerts.OutOfTimeIds.Count == 0)
            {
                return new PlanOutcome(false, "All tasks planned in full", summary);
            }

            return new PlanOutcome(
                true,
                UnscheduledHeadline(alerts.OutOfTimeIds.Count, unscheduledDueTodayOrOverdueCount, alerts.NoDurationIds.Count),
                summary);
        }

        /// <summary>
        /// The headline for tasks that could not be planned in full, naming how many of
        /// them are due today or overdue when that is only some of them.
        /// </summary>
        private static string UnscheduledHeadline(int unscheduled, int dueTodayOrOverdue, int noDuration)
        {
            string head = unscheduled > 0
                ? Tasks(unscheduled) + " could not be planned out in full"
                : "Some tasks could not be planned out in full";

            var parts = new List<string>();

            // The "including" note appears only when some, not all, unscheduled tasks are due: 5
            // unscheduled with 2 due shows it, 2 with 2 due does not. Math.Max keeps a zero
            // unscheduled count from hiding it behind a bound of zero.
            if (dueTodayOrOverdue > 0 && dueTodayOrOverdue < Math.Max(unscheduled, 1))
            {
                parts.Add("(including " + Tasks(dueTodayOrOverdue) + " due today or overdue)");
            }

            string sentence = parts.Count > 0
                ? head + " " + string.Join(" ", parts) + "."
                : head + ".";

            if (noDuration > 0)
            {
                sentence += " " + Tasks(noDuration) + " with no time needed set.";
            }

            return sentence;
        }

        private static string Tasks(int count)
        {
            return count == 1 ? "1 task" : string.Format("{0} tasks", count);
        }

        private static string Hours(int minutes)
        {
            double hours = minutes / 60.0;
            // The 0.005 tolerance absorbs rounding in the division; exactly 60 minutes is singular
            // "1 hour".
            if (Math.Abs(hours - 1.0) < 0.005)
            {
                return "1 hour";
            }

            //Whole hours read better without a trailing .0.
            double rounded = Math.Round(hours);
            // 120 minutes gives "2 hours"; 90 gives "1.5 hours"; 100 gives "1.67 hours".
            return Math.Abs(hours - rounded) < 0.005
                ? string.Format("{0:0} hours", rounded)
                : string.Format("{0:0.##} hours", hours);
        }
    }
}
