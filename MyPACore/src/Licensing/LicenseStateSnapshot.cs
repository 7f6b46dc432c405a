using System;

namespace MyPA.Licensing
{
    /// <summary>
    /// The licence as it stood when it was read: the key, the trial, and what they allow.
    /// </summary>
    public sealed class LicenseStateSnapshot
    {
        public LicenseStateSnapshot(bool hasLicenseKey, bool licenseValid, bool licenseExpired, string licensedTo,
            DateTime? trialStartedUtc, int trialDaysRemaining, bool trialInvalidated)
        {
            HasLicenseKey = hasLicenseKey;
            LicenseValid = licenseValid;
            LicenseExpired = licenseExpired;
            LicensedTo = licensedTo;
            TrialStartedUtc = trialStartedUtc;
            TrialDaysRemaining = trialDaysRemaining;
            TrialInvalidated = trialInvalidated;
        }

        /// <summary>Nothing held: no key and no trial.</summary>
        public static LicenseStateSnapshot NoLicence { get; } =
            new LicenseStateSnapshot(false, false, false, null, null, 0, false);

        public bool HasLicenseKey { get; }

        public bool LicenseValid { get; }

        public bool LicenseExpired { get; }

        public string LicensedTo { get; }

        public DateTime? TrialStartedUtc { get; }

        public int TrialDaysRemaining { get; }

        public bool TrialInvalidated { get; }

        /// <summary>
        /// A valid key wins; then a trial with days left; a lapsed key or a trial that has run
        /// out (or was invalidated) is expired; nothing at all is unlicensed.
        /// </summary>
        public LicenseStatus Status
        {
            get
            {
                if (LicenseValid) return LicenseStatus.Licensed;
                if (TrialStartedUtc.HasValue && !TrialInvalidated && TrialDaysRemaining > 0) return LicenseStatus.Trial;
                if (LicenseExpired || TrialStartedUtc.HasValue) return LicenseStatus.Expired;
                return LicenseStatus.Unlicensed;
            }
        }

        /// <summary>Replanning needs a valid licence or a running trial.</summary>
        public bool CanUseReplan => Status == LicenseStatus.Licensed || Status == LicenseStatus.Trial;
    }
}
