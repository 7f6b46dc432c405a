using System;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// Decides which of the displaced tasks are worth a look, separate from where
    /// displaced tasks are DISPLAYED.
    ///
    /// Keeping the two apart is the point: a warning that cries over everything that
    /// slipped is not believed.
    ///
    /// Kept free of Outlook so the behaviour can be tested head-on.
    /// </summary>
    public static class PlanReviewFilter
    {
        /// <summary>
        /// A task the user has touched inside this window is never reviewed.
        /// </summary>
        public const int UntouchedDays = 7;

        /// <summary>
        /// How far after the start date a task's original start may lie and still be
        /// reviewed.
        /// </summary>
        public const int StartingSoonDays = 7;

        /// <summary>
        /// Whether a task belongs in the review based on its own dates and history.
        ///
        /// `originalStart` is where the task was sent to be worked on at the start of the
        /// plan, before anything was moved this run.
        ///
        /// A task is reviewed only when BOTH hold:
        ///
        /// 1. it has not been modified within the last UntouchedDays days; and
        ///
        /// 2. its original start lies between the start date and StartingSoonDays days
        ///    after it.
        /// </summary>
        public static bool NeedsReview(OutlookTask task, DateTime originalStart, DateTime startDate)
        {
            if (task == null)
            {
                return false;
            }

            // The cutoff is measured from the start date, not from today: with a start date of the
            // 10th, a task modified on the 3rd or later is skipped.
            if (task.LastModified >= startDate.AddDays(-UntouchedDays))
            {
                return false;
            }

            // Both ends are inclusive, so a task originally starting exactly on the start date or
            // exactly seven days after it is reviewed.
            return originalStart >= startDate
                && originalStart <= startDate.AddDays(StartingSoonDays);
        }
    }
}
