using System;

namespace MyPA.Planning
{
    /// <summary>
    /// Tells an Outlook that is busy with something else - a call it turned away for now - from
    /// one that failed. A busy Outlook is waited for and retried; it is no failure.
    /// </summary>
    public static class OutlookBusy
    {
        /// <summary>RPC_E_CALL_REJECTED: the call was turned away while Outlook was busy.</summary>
        private const int CallRejected = unchecked((int)0x80010001);

        /// <summary>RPC_E_SERVERCALL_RETRYLATER: Outlook asked for the call to be made again later.</summary>
        private const int RetryLater = unchecked((int)0x8001010A);

        public static bool IsBusy(Exception exception)
        {
            // The COM error may come wrapped, so the whole chain is looked at.
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (e.HResult == CallRejected || e.HResult == RetryLater) return true;
            }
            return false;
        }
    }
}
