using System.Configuration;

namespace MyPA
{
    /// <summary>
    /// Whether external task sync is switched on in the application settings.
    /// </summary>
    public static class ExternalTaskSync
    {
        public static bool IsEnabled(MyPACore.Properties.Settings settings)
            => settings?.ExternalTaskSyncEnabled == true;

        public static bool IsEnabled(ApplicationSettingsBase settings)
            => settings?["ExternalTaskSyncEnabled"] is bool value && value;

        public static bool IsEnabled()
            => IsEnabled(MyPACore.Properties.Settings.Default);
    }

    /// <summary>
    /// How a refresh announces itself - what the user is shown - and whether it displays
    /// its own errors.
    /// </summary>
    public sealed class ReplanOptions
    {
        public ReplanVisibility Visibility { get; set; }

        /// <summary>Why this refresh is happening.</summary>
        public string Reason { get; set; }

        /// <summary>
        /// Whether a failed refresh displays its own error; true unless set otherwise.
        /// </summary>
        public bool DisplayErrors { get; set; } = true;
    }
}
