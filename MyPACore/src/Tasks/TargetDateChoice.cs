using System;

namespace MyPA.Tasks
{
    /// <summary>
    /// What picking a date from the dash should do to the schedule — as a value, so
    /// that the rule can be read without opening a form and the form itself has
    /// nothing to decide.
    /// </summary>
    public static class TargetDateChoice
    {
        /// <param name="currentStart">The task's start date, or <c>null</c> for one
        /// that is simply due.</param>
        /// <param name="today">Today in local time, which is the default starting
        /// point.</param>
        public static TargetSchedule Apply(DateTime target, DateTime? currentStart, DateTime today)
        {
            target = target.Date;
            // With no start the schedule begins today, and a start after the target is pulled back
            // so the start never falls after the target.
            var start = currentStart?.Date ?? today.Date;
            if (start > target) start = target;
            return new TargetSchedule(start, target);
        }
    }
}
