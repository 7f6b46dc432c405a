using System;

namespace MyPA.Planning
{
    /// <summary>
    /// Where <see cref="OutlookDrain"/> writes planned block commits: the Outlook gateway, or a
    /// stand-in set on the drain.
    /// </summary>
    public interface IBlockCommitTarget
    {
        /// <summary>Holds the calendars open until the returned scope is disposed.</summary>
        IDisposable UseCalendars();

        /// <summary>Lets the calendars go once no scope holds them.</summary>
        void ReleaseCalendars();

        /// <summary>Applies one commit to the account's calendar.</summary>
        BlockCommitOutcome ApplyBlockCommit(string accountEntryId, BlockCommitPlan commit,
            WritePass pass = null, IBlockWriteObserver observer = null);
    }
}
