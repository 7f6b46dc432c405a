using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MyPA.Licensing;
using MyPA.Planning;
using MyPACore.Properties;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    /// <summary>
    /// One-roof diagnostics for the things a person will hit in the field: session banners, the
    /// account/licence posture we are going into the day with, and a crash snapshot worth reading.
    /// </summary>
    public static class DiagnosticLog
    {
        /// <summary>
        /// What we are and where we are running, once per run or once per named session. All
        /// fallbacks: a diagnostic that can throw while it is starting the app is worse than none.
        /// </summary>
        public static void LogSessionStart(Outlook.Application outlook, Settings settings)
        {
            // Every step is wrapped so a failure here is logged rather than thrown into the
            // add-in's startup path.
            try
            {
                var version = typeof(DiagnosticLog).Assembly.GetName().Version;
                string outlookVersion = "unknown";
                // Reading the Outlook version is a COM call and can throw on its own; the banner
                // still goes out with "unknown".
                try { outlookVersion = outlook?.Version ?? "unknown"; } catch { }
                var culture = CultureInfo.CurrentCulture;
                var level = LoggingLevel.Normal;
                // A stored logging level that will not cast leaves the banner reporting Normal
                // instead of losing the whole line.
                try { level = (LoggingLevel)settings.LoggingLevel; } catch { }

                Logger.LogSession(
                    $"MyPA {version} starting in Outlook {outlookVersion} " +
                    $"({(Environment.Is64BitProcess ? "64" : "32")}-bit) on {Environment.OSVersion}; " +
                    $"culture {culture.Name}, short date '{culture.DateTimeFormat.ShortDatePattern}', " +
                    $"time zone {TimeZoneInfo.Local.Id}, home {HomeTime.HomeZone.Id}; " +
                    $"logging at {level} to {Logger.LogFilePath}.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not write the session banner.", ex);
            }
        }

        /// <summary>
        /// Which accounts we were configured for and whether we can plan - the first thing anyone
        /// asks after "it didn't file my mail".
        /// </summary>
        public static void LogConfiguration(Planner planner, LicenseStateSnapshot licenseState)
        {
            try
            {
                var settings = Settings.Default;
                // A null planner gives an empty account list, so every enabled slot logs "(not
                // resolved)" rather than failing.
                IReadOnlyList<PlannerAccountInfo> accounts = planner?.GetConfiguredAccounts() ?? Array.Empty<PlannerAccountInfo>();

                // Formats one account slot; a slot that is switched off never looks up an account
                // or prints its ids.
                string Slot(string name, bool inUse, string accountId, string calendarId)
                {
                    if (!inUse)
                    {
                        return $"{name}: off";
                    }
                    // Entry ids are matched ignoring case; a configured id with no matching
                    // account still logs its tail.
                    PlannerAccountInfo account = accounts.FirstOrDefault(
                        a => string.Equals(a?.EntryId, accountId, StringComparison.OrdinalIgnoreCase));
                    // Only the last twelve characters of each id are logged, so the line
                    // identifies the account without carrying the full id.
                    return $"{name}: '{account?.DisplayName ?? "(not resolved)"}' account …{Tail(accountId)}, " +
                           $"calendar {(string.IsNullOrEmpty(calendarId) ? "not set" : "…" + Tail(calendarId))}";
                }

                Logger.LogSession(
                    "Accounts - " +
                    $"{Slot("Primary", settings.UsePrimaryAccount, settings.PrimaryAccountEntryId, settings.PrimaryCalendarEntryId)}; " +
                    $"{Slot("Personal", settings.UsePersonalAccount, settings.PersonalAccountEntryId, settings.PersonalCalendarEntryId)}; " +
                    $"{Slot("Secondary", settings.UseSecondaryAccount, settings.SecondaryAccountEntryId, settings.SecondaryCalendarEntryId)}.");

                PlanningReadiness readiness = AccountConfigurationHelper.GetReadiness(licenseState);
                Logger.LogSession($"Readiness - {(readiness.CanPlan ? "can plan" : "cannot plan")}: {readiness.Headline}");

                // The licence line is written last, so it reads as part of the same startup
                // summary.
                LogLicence(licenseState, "at startup");
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not write the configuration summary.", ex);
            }
        }

        /// <summary>
        /// The licence posture in one line, for the session, for re-checks and for a support file.
        /// </summary>
        public static void LogLicence(LicenseStateSnapshot state, string when)
        {
            // A null snapshot writes nothing at all, not even an error line.
            if (state == null) return;
            try
            {
                // The key state collapses to one word: "none" without a key, otherwise valid, then
                // expired, then invalid, in that order of precedence.
                Logger.LogSession(
                    $"Licence {when} - {state.Status}, replan {(state.CanUseReplan ? "allowed" : "not allowed")}; " +
                    $"key {(state.HasLicenseKey ? (state.LicenseValid ? "valid" : state.LicenseExpired ? "expired" : "invalid") : "none")}" +
                    $"{(string.IsNullOrEmpty(state.LicensedTo) ? string.Empty : $" for '{state.LicensedTo}'")}; " +
                    (state.TrialStartedUtc.HasValue
                        ? $"trial started {state.TrialStartedUtc:yyyy-MM-dd}, {state.TrialDaysRemaining} day(s) left" +
                          (state.TrialInvalidated ? " (invalidated)" : string.Empty)
                        : "no trial") + ".");
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not write the licence line.", ex);
            }
        }

        /// <summary>
        /// The state of the app, written as one block: planner, the Outlook health decision, and the
        /// commands that led here. For a crash this turns a stack trace into a story.
        /// </summary>
        public static void Snapshot(string reason, Exception exception = null)
        {
            try
            {
                var sb = new StringBuilder();
                // A null reason is written as "(no reason given)", so the header line is never
                // blank.
                sb.Append("Diagnostic snapshot - ").Append(reason ?? "(no reason given)").AppendLine();

                var planner = Planner.Singleton;
                // A snapshot can be taken before the planner exists, such as a crash during
                // startup, so a missing singleton is reported rather than dereferenced.
                if (planner != null)
                {
                    sb.Append(planner.DescribeState());
                }
                else
                {
                    sb.AppendLine("  planner: not built yet");
                }

                OutlookHealth health = ReplanCoordinator.Health;
                sb.Append("  outlook: ").Append(health.State)
                  .Append(health.Reason == null ? string.Empty : $" ({health.Reason})")
                  .Append("; replan ").Append(ReplanCoordinator.IsReplanRunningOrScheduled ? "running or due" : "idle")
                  .Append("; pending writes ").Append(ReplanCoordinator.PendingWriteCount).AppendLine();

                var commands = Logger.RecentCommands;
                sb.Append("  recent commands: ").Append(commands.Count == 0 ? "(none)" : string.Join(" | ", commands)).AppendLine();

                // The snapshot goes out as one error entry carrying the exception, with trailing
                // newlines trimmed.
                Logger.LogError(sb.ToString().TrimEnd(), exception);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not write the diagnostic snapshot.", ex);
            }
        }

        /// <summary>The last twelve characters of an id - enough to recognise, never the whole id.</summary>
        public static string Tail(string id)
        {
            if (string.IsNullOrEmpty(id)) return "(none)";
            // Example: a 40-character id logs only its last 12 characters; an id of 12 or fewer is
            // returned whole, and null or empty gives "(none)".
            return id.Length > 12 ? id.Substring(id.Length - 12) : id;
        }
    }
}
