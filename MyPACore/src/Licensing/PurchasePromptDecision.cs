using System;

namespace MyPA.Licensing
{
    /// <summary>
    /// Whether the purchase prompt should show: only for a trial that is about to end or has
    /// ended, and at most once a day.
    /// </summary>
    public static class PurchasePromptDecision
    {
        /// <summary>A trial with this many days left, or fewer, is about to end.</summary>
        public const int TrialEndingDays = 7;

        /// <summary>The least time between two prompts.</summary>
        public static readonly TimeSpan MinimumInterval = TimeSpan.FromDays(1);

        public static bool ShouldShow(LicenseStateSnapshot state, DateTime nowUtc, DateTime? lastShownUtc)
        {
            // A held key, or no trial ever started, is nothing to sell against.
            if (state == null || state.LicenseValid || !state.TrialStartedUtc.HasValue) return false;

            bool trialEnding = state.Status == LicenseStatus.Trial && state.TrialDaysRemaining <= TrialEndingDays;
            bool trialEnded = state.Status == LicenseStatus.Expired && !state.LicenseExpired;
            if (!trialEnding && !trialEnded) return false;

            return !lastShownUtc.HasValue || nowUtc - lastShownUtc.Value >= MinimumInterval;
        }
    }
}
