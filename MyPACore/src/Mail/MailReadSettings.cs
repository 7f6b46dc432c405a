using System;
using MyPACore;

namespace MyPA.Mail
{
    /// <summary>
    /// How a message becomes read, and how many seconds it must be viewed when that
    /// is what decides it.
    /// </summary>
    public sealed class MailReadSettings
    {
        public MailReadSettings(MailMarkRead mode, int seconds)
        {
            Mode    = mode;
            // The wait is clamped to 0–999 seconds, so 1500 becomes 999 and -3 becomes 0; ToChoice
            // applies the same range when storing.
            Seconds = Math.Max(0, Math.Min(999, seconds));
        }

        /// <summary>Outlook's own default: read the moment the Reading Pane moves on.</summary>
        public static readonly MailReadSettings OutlookDefault =
            new MailReadSettings(MailMarkRead.OnSelectionChange, 5);

        public MailMarkRead Mode { get; }
        public int          Seconds { get; }

        /// <summary>
        /// Outlook's reading-pane values: marking when viewed turns a message read after
        /// the wait, a zero for marking on selection change means never, and otherwise a
        /// message turns read when the selection moves. An absent wait counts as five
        /// seconds.
        /// </summary>
        public static MailReadSettings FromValues(int? markWhenViewed, int? waitSeconds, int? markOnSelectionChange)
        {
            // Marking when viewed is checked first, so it wins even when the selection-change
            // value is also set.
            if (markWhenViewed == 1)
                return new MailReadSettings(MailMarkRead.WhenViewed, waitSeconds ?? 5);

            // Only an explicit zero means never; an absent value falls through to marking on
            // selection change.
            if (markOnSelectionChange == 0)
                return new MailReadSettings(MailMarkRead.Never, waitSeconds ?? 5);

            return new MailReadSettings(MailMarkRead.OnSelectionChange, waitSeconds ?? 5);
        }

        /// <summary>The stored choice, asking Outlook when the choice defers to it.</summary>
        public static MailReadSettings Read()
        {
            return FromChoice(MyPACore.Properties.Settings.Default.MailMarkRead, ReadOutlook);
        }

        /// <summary>
        /// A choice is either a fixed behaviour ("move", "never", "viewed" or
        /// "viewed:seconds"), or anything else, which means whatever Outlook's own
        /// Reading Pane is set to. With no lookup, or no answer from it, Outlook's
        /// default applies.
        /// </summary>
        public static MailReadSettings FromChoice(string choice, Func<MailReadSettings> outlook)
        {
            // Null, blank and any casing are read alike, so "  Never " counts as "never".
            var name = (choice ?? string.Empty).Trim().ToLowerInvariant();

            if (name == "move")
                return new MailReadSettings(MailMarkRead.OnSelectionChange, 5);

            if (name == "never")
                return new MailReadSettings(MailMarkRead.Never, 5);

            // Any name starting with "viewed" is taken here, including "viewedx"; a missing or
            // unparsable part after the colon gives five seconds, so "viewed:abc" waits 5.
            if (name.StartsWith("viewed", StringComparison.Ordinal))
            {
                var parts = name.Split(':');
                // Only the part after the first colon is read, so "viewed:7:9" waits 7, and the
                // constructor clamps what is parsed.
                int seconds = parts.Length > 1 && int.TryParse(parts[1], out var asked)
                    ? asked : 5;
                return new MailReadSettings(MailMarkRead.WhenViewed, seconds);
            }

            // A lookup that returns null falls back to Outlook's default as well.
            return outlook?.Invoke() ?? OutlookDefault;
        }

        /// <summary>Whether the choice defers to Outlook rather than fixing the behaviour.</summary>
        public static bool FollowsOutlook(string choice)
        {
            var name = (choice ?? string.Empty).Trim().ToLowerInvariant();
            // These tests must mirror FromChoice exactly, or a stored choice could be treated as
            // fixed by one and as following Outlook by the other.
            return name != "move" && name != "never" && !name.StartsWith("viewed", StringComparison.Ordinal);
        }

        /// <summary>The prompt's answer, as the stored string: a mode is a choice, none
        /// of them is Outlook deciding.</summary>
        public static string ToChoice(MailMarkRead? mode, int seconds)
        {
            if (mode == null)
                return "outlook";

            switch (mode.Value)
            {
                case MailMarkRead.WhenViewed:
                    return "viewed:" + Math.Max(0, Math.Min(999, seconds));

                case MailMarkRead.OnSelectionChange:
                    return "move";

                case MailMarkRead.Never:
                    return "never";

                default:
                    return "outlook";
            }
        }

        /// <summary>
        /// What Outlook's Reading Pane is set to: the policy key wins over the user's
        /// own when both hold a value.
        /// </summary>
        public static MailReadSettings ReadOutlook()
        {
            int? Value(string name)
            {
                // Order matters: the policy key is searched first, so its value wins over the
                // user's own.
                var keys = new[]
                {
                    @"Software\Policies\Microsoft\Office\16.0\Outlook\Preferences",
                    @"Software\Microsoft\Office\16.0\Outlook\Preferences"
                };

                foreach (var path in keys)
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path))
                    {
                        // Only DWORD values count; a value stored as another type is skipped as if
                        // absent.
                        if (key?.GetValue(name) is int value)
                            return value;
                    }
                }

                return null;
            }

            try
            {
                return FromValues(
                    Value("PreviewMarkMessage"),
                    Value("PreviewWaitSeconds"),
                    Value("PreviewDontMarkUntilChange"));
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read Outlook's Reading Pane options; using its default: " + ex.Message);
                // Any registry failure, such as denied access, yields Outlook's default rather
                // than an error.
                return OutlookDefault;
            }
        }
    }
}
