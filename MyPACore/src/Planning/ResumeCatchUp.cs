using System;

namespace MyPA.Planning
{
    /// <summary>
    /// When each of the catch-up passes that follow a resume is due, as one
    /// decision in one place: draining writes first, then the Inbox
    /// reconcile, the sync sweep, and the auto-replan check last.
    /// </summary>
    public sealed class ResumeCatchUp
    {
        public static readonly TimeSpan DrainDelay = TimeSpan.FromSeconds(3);
        public static readonly TimeSpan InboxDelay = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan SweepDelay = TimeSpan.FromSeconds(20);
        public static readonly TimeSpan ReplanDelay = TimeSpan.FromSeconds(35);

        private ResumeCatchUp(DateTime drain, DateTime inbox, DateTime sweep, DateTime replan)
        {
            WriteDrain = drain;
            InboxReconcile = inbox;
            SyncSweep = sweep;
            AutoReplanCheck = replan;
        }

        public DateTime WriteDrain { get; }
        public DateTime InboxReconcile { get; }
        public DateTime SyncSweep { get; }
        public DateTime AutoReplanCheck { get; }

        /// <summary>
        /// All four times are offset from the same now, so the order drain, Inbox, sweep, replan
        /// holds whatever clock is passed in.
        /// </summary>
        public static ResumeCatchUp From(DateTime now)
        {
            // Delays are fixed, e.g. a resume at 09:00:00 gives 09:00:03, 09:00:10, 09:00:20 and
            // 09:00:35.
            return new ResumeCatchUp(now + DrainDelay, now + InboxDelay, now + SweepDelay, now + ReplanDelay);
        }
    }
}
