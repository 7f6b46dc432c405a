using System;

namespace MyPA
{
    /// <summary>What a replan is asked to do, and how it is to be shown.</summary>
    public sealed class ReplanRequest
    {
        /// <summary>
        /// Returns whether a primary account is set up, so the replan can go on.
        /// </summary>
        public Func<bool> EnsurePrimaryAccountConfigured { get; set; }

        public AgendaWindow AgendaWindow { get; set; }

        public Action ShowAlerts { get; set; }

        public ReplanVisibility Visibility { get; set; }

        public string Reason { get; set; }

        public bool SuppressProgressWindow { get; set; }

        public bool IsUserInitiated { get; set; }

        /// <summary>
        /// Errors are shown unless this is set to false.
        /// </summary>
        public bool DisplayErrors { get; set; } = true;
    }
}
