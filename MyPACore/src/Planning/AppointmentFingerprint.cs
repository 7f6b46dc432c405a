using System;
using System.Collections.Generic;

namespace MyPA.Planning
{
    /// <summary>
    /// What one appointment-folder read saw, reduced to the set of appointment IDs and
    /// the newest LastModificationTime among them.
    ///
    /// Two readings of the same folder are compared to tell whether anything changed,
    /// so the ID set has to be cheap to compare.
    ///
    /// A reading that failed is recorded as NOT usable rather than as EMPTY.
    ///
    /// Kept free of any Outlook reference so the behaviour can be tested head-on.
    /// </summary>
    public sealed class AppointmentFingerprint
    {
        public HashSet<string> Ids { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public DateTime LastModified { get; set; } = DateTime.MinValue;

        public bool IsUsable { get; set; }

        /// <summary>
        /// Whether this reading differs from the previous one.
        ///
        /// A newer LastModified or a different ID set counts as a change. A reading that
        /// is not usable, or a previous reading that is missing or not usable, never
        /// counts as a change.
        /// </summary>
        public bool DiffersFrom(AppointmentFingerprint previous)
        {
            // An unusable reading is never reported as a change, so a failed read cannot look like
            // every appointment vanishing.
            if (!IsUsable)
            {
                return false;
            }

            if (previous == null || !previous.IsUsable)
            {
                return false;
            }

            // Only a newer timestamp counts; an older one, as after a deletion, falls through to
            // the ID comparison.
            if (LastModified > previous.LastModified)
            {
                return true;
            }

            // SetEquals ignores order and uses the set's case-insensitive comparer, so IDs
            // differing only in case count as the same.
            return !Ids.SetEquals(previous.Ids);
        }
    }
}
