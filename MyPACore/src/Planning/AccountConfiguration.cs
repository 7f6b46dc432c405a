/*
 * Decides, for each of three account slots, whether the application settings switch it on and give
 * it an entry id, and whether any slot is set up at all. Each public check passes its slot's two
 * setting keys to IsSlotConfigured, which combines a boolean read with a string read. Both reads
 * turn a null settings object or a thrown exception into "not configured" instead of failing.
 */
using System.Configuration;

namespace MyPA.Planning
{
    /// <summary>
    /// Whether the account slots are set up at all - read from settings.
    /// </summary>
    public static class AccountConfiguration
    {
        public static bool HasAny(ApplicationSettingsBase settings)
        {
            return HasPrimary(settings) || HasPersonal(settings) || HasSecondary(settings);
        }

        public static bool HasPrimary(ApplicationSettingsBase settings)
        {
            return IsSlotConfigured(settings, "UsePrimaryAccount", "PrimaryAccountEntryId");
        }

        public static bool HasPersonal(ApplicationSettingsBase settings)
        {
            return IsSlotConfigured(settings, "UsePersonalAccount", "PersonalAccountEntryId");
        }

        public static bool HasSecondary(ApplicationSettingsBase settings)
        {
            return IsSlotConfigured(settings, "UseSecondaryAccount", "SecondaryAccountEntryId");
        }

        private static bool IsSlotConfigured(ApplicationSettingsBase settings, string flagKey, string entryIdKey)
        {
            // Both parts must hold. A flag of true with an empty or non-string entry id reports
            // the slot as unset, and so does a valid id with the flag false.
            return Flag(settings, flagKey) && !string.IsNullOrEmpty(Value(settings, entryIdKey));
        }

        /// <summary>Read defensively - a settings fault reads as "not configured".</summary>
        private static bool Flag(ApplicationSettingsBase settings, string key)
        {
            if (settings == null)
            {
                return false;
            }
            try
            {
                // A null value, or one stored as anything other than a bool, reads as false.
                return settings[key] is bool value && value;
            }
            catch
            {
                return false;
            }
        }

        private static string Value(ApplicationSettingsBase settings, string key)
        {
            if (settings == null)
            {
                return null;
            }
            try
            {
                return settings[key] as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
