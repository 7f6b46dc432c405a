using System;
using Microsoft.Office.Interop.Outlook;

namespace MyPA.Planning
{
    /// <summary>
    /// The status MyPA gives an item, reconciled against what the store says about it.
    /// </summary>
    public static class MailTaskStatus
    {
        public const int NotStarted = (int)OlTaskStatus.olTaskNotStarted;
        public const int Complete = (int)OlTaskStatus.olTaskComplete;

        /// <summary>The status an item should carry, given what the store says now and what MyPA last reconciled.</summary>
        /// <remarks>
        /// A completion date always means complete; otherwise a complete status on a flagged item goes back to
        /// <see cref="NotStarted"/>.
        /// </remarks>
        public static int Reconcile(int ourStatus, DateTime? completedOn, bool flagged)
        {
            // Checked first, so a completion date wins over the flag and over MyPA's own status.
            if (completedOn != null) return Complete;
            // Only a flagged item is reopened: a complete status with no completion date and no
            // flag is left complete.
            if (ourStatus == Complete && flagged) return NotStarted;
            return ourStatus;
        }
    }
}
