using System;

namespace MyPA.Planning
{
    /// <summary>
    /// Turns a load progress event into the sentence shown to the user.
    ///
    /// Kept out of the view so it can be tested without a window.
    ///
    /// It says what the program is doing that may look stuck, so that leaving it alone
    /// is an informed decision rather than a guess.
    /// </summary>
    public static class StoreLoadProgressText
    {
        /// <summary>
        /// Describe progress while also saying when Outlook has stopped answering, so
        /// both appear on one line.
        /// </summary>
        public static string Describe(StoreLoadProgress progress, OutlookHealthState health, string reason)
        {
            // The complaint is appended to the progress sentence, so a healthy Outlook leaves the
            // progress text unchanged.
            return OutlookHealthText.Append(Describe(progress), health, reason);
        }

        public static string Describe(StoreLoadProgress progress)
        {
            // A null event, before any load has reported, is treated as the very start.
            if (progress == null)
            {
                return "Starting MyPA...";
            }

            switch (progress.Phase)
            {
                case StoreLoadPhase.Counting:
                    return "Looking at your mailbox...";

                case StoreLoadPhase.ReadingTasks:
                    return "Scanning tasks"
                        + Account(progress)
                        + Count(progress);

                case StoreLoadPhase.ReadingCalendars:
                    return "Scanning calendars"
                        + Account(progress);

                case StoreLoadPhase.ReadingContacts:
                    return "Scanning contacts" + Account(progress);

                case StoreLoadPhase.Planning:
                    return "Planning...";

                case StoreLoadPhase.CatchingUpSentMail:
                    return "Finding contacts in sent mail (first start only)"
                        + Account(progress)
                        + Count(progress);

                case StoreLoadPhase.ScanningNames:
                    return "Scanning more contacts"
                        + Account(progress)
                        + Count(progress);

                case StoreLoadPhase.Finished:
                    return "Ready.";

                // Any phase without its own wording falls back to the start text rather than
                // throwing.
                default:
                    return "Starting MyPA...";
            }
        }

        /// <summary>
        /// When there is more than one mailbox, say which one is being read. A large
        /// account is the usual cause of a wait that looks endless, so the window has
        /// to be able to say so.
        /// </summary>
        private static string Account(StoreLoadProgress progress)
        {
            // AccountIndex counts from 1; zero means no account is known, and with a single
            // mailbox naming it adds nothing.
            if (progress.AccountCount <= 1 || progress.AccountIndex <= 0)
            {
                return string.Empty;
            }

            // Without a name the position is given instead, e.g. " - account 2 of 3".
            if (string.IsNullOrWhiteSpace(progress.AccountName))
            {
                return string.Format(
                    " - account {0} of {1}",
                    progress.AccountIndex,
                    progress.AccountCount);
            }

            return " - " + progress.AccountName;
        }

        /// <summary>
        /// Count with the denominator where there is one, a bare count where there is
        /// not. The shown count never exceeds the total.
        /// </summary>
        private static string Count(StoreLoadProgress progress)
        {
            if (!progress.HasDenominator)
            {
                // With no total, a zero count is left out entirely rather than shown as " - 0".
                return progress.Processed > 0
                    ? string.Format(" - {0:N0}", progress.Processed)
                    : string.Empty;
            }

            // Processed can run past Total when the total was an estimate; capping avoids text
            // such as "1,050 of 1,000".
            int shown = Math.Min(progress.Processed, progress.Total);

            return string.Format(
                " - {0:N0} of {1:N0}",
                shown,
                progress.Total);
        }
    }
}
