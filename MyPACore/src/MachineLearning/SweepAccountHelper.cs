/*
 * Maps the store id on a sweep example to one of three configured accounts. It compares the id,
 * ignoring case, with the primary, personal and secondary entry ids in settings, in that order. It
 * also exposes those three kinds in the same priority order. Describe gives each kind a display
 * label. An empty id on either side never counts as a match, so an account setting left blank
 * cannot claim a store.
 */
using System;
using System.Collections.Generic;
using MyPACore.Properties;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// Shared mapping from the account store id carried on a sweep example to
    /// the configured account it belongs to.
    /// </summary>
    internal static class SweepAccountHelper
    {
        /// <summary>
        /// The order here matches the order in which TryResolveAccountKind checks the settings.
        /// </summary>
        private static readonly SweepAccountKind[] KnownKinds = new SweepAccountKind[]
        {
            SweepAccountKind.Primary,
            SweepAccountKind.Personal,
            SweepAccountKind.Secondary
        };

        /// <summary>Every per-account category space, in priority order.</summary>
        public static IReadOnlyList<SweepAccountKind> AccountKinds
        {
            get { return KnownKinds; }
        }

        public static bool TryResolveAccountKind(string storeId, Settings settings,
            out SweepAccountKind kind)
        {
            // The out value is assigned before any return, so on a false result kind still reads
            // Personal; callers must check the return value, not kind.
            kind = SweepAccountKind.Personal;
            if (string.IsNullOrEmpty(storeId) || settings == null)
            {
                return false;
            }

            // The first match wins, so if the primary and personal settings hold the same id, the
            // result is Primary.
            if (Matches(storeId, settings.PrimaryAccountEntryId))
            { kind = SweepAccountKind.Primary; return true; }
            if (Matches(storeId, settings.PersonalAccountEntryId))
            { kind = SweepAccountKind.Personal; return true; }
            if (Matches(storeId, settings.SecondaryAccountEntryId))
            { kind = SweepAccountKind.Secondary; return true; }

            return false;
        }

        public static string Describe(SweepAccountKind kind)
        {
            switch (kind)
            {
                // Primary is shown to users as "Work", not "Primary".
                case SweepAccountKind.Primary: return "Work";
                case SweepAccountKind.Personal: return "Personal";
                case SweepAccountKind.Secondary: return "Secondary";
                // This reached only for values outside the three named kinds.
                default: return "Unknown";
            }
        }

        private static bool Matches(string storeId, string configuredId)
        {
            return !string.IsNullOrEmpty(storeId)
                && !string.IsNullOrEmpty(configuredId)
                && string.Equals(storeId, configuredId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
