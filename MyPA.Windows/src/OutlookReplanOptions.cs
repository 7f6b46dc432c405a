using System;
using MyPA.Licensing;

namespace MyPA
{
    /// <summary>What a replan run from within Outlook is given.</summary>
    public sealed class OutlookReplanOptions
    {
        /// <summary>
        /// The running Outlook the replan works against.
        /// </summary>
        public Microsoft.Office.Interop.Outlook.Application OutlookApplication { get; set; }

        public Action<LicenseStateSnapshot> ShowUpdateReminderWindow { get; set; }

        /// <summary>
        /// Called with the licence state a replan finds.
        /// </summary>
        public Action<LicenseStateSnapshot> LicenseStateObserved { get; set; }
    }
}
