using System;
using System.Globalization;
using System.Text.RegularExpressions;
using MyPACore.Properties;

namespace MyPA.Planning
{
    /// <summary>
    /// What a recurring thing is written in: the time zone it was set up in. The weeks
    /// are written in that zone, so they are turned round to the PC's own time on the
    /// way in, and only then shown or sliced.
    /// </summary>
    public static class HomeTime
    {
        /// <summary>
        /// The home setting, unless a test has said otherwise. The settings file is the
        /// user's own and survives a rebuild; tests must not.
        /// </summary>
        internal static TimeZoneInfo HomeOverride { get; set; }

        /// <summary>The time zone recurring things are written in.</summary>
        public static TimeZoneInfo HomeZone
        {
            get
            {
                if (HomeOverride != null) return HomeOverride;
                var stored = Settings.Default.HomeTimeZoneId;
                if (!string.IsNullOrEmpty(stored))
                {
                    // An id this machine no longer knows falls back to the PC's own zone instead
                    // of failing.
                    try { return TimeZoneInfo.FindSystemTimeZoneById(stored); }
                    catch (TimeZoneNotFoundException) { }
                    catch (InvalidTimeZoneException) { }
                }
                return TimeZoneInfo.Local;
            }
        }

        /// <summary>
        /// Writes the PC's own zone down the first time this machine runs, so what came
        /// before it being recorded still reads as it was set up.
        /// </summary>
        public static void EnsureHomeZone()
        {
            var settings = Settings.Default;
            // Runs only once: an id already stored, even one that no longer resolves, is left
            // alone.
            if (!string.IsNullOrEmpty(settings.HomeTimeZoneId)) return;
            settings.HomeTimeZoneId = TimeZoneInfo.Local.Id;
            try { settings.Save(); } catch (Exception ex) { Logger.LogVerbose("Could not save the home time zone: " + ex.Message); }
            Logger.LogInfo("Home time zone set to " + TimeZoneInfo.Local.Id + ", the PC's own.");
        }

        /// <summary>
        /// How far this machine's clock runs ahead of the time zone recurring things
        /// are written in, at the given moment.
        /// </summary>
        public static TimeSpan LocalAheadOfHome(DateTime utc) => TimeZoneInfo.Local.GetUtcOffset(utc) - HomeZone.GetUtcOffset(utc);

        /// <summary>How far the clock runs ahead of the recurring times right now.</summary>
        public static TimeSpan LocalAheadOfHomeNow => LocalAheadOfHome(DateTime.UtcNow);

        /// <summary>
        /// True when this machine is not running in the time zone recurring things are written in.
        /// </summary>
        public static bool IsAway => LocalAheadOfHomeNow != TimeSpan.Zero;

        /// <summary>
        /// Turns a week of recurring times, written in the time zone they were set
        /// up in, round to the PC's own clock. A morning there is not this one,
        /// so without this every shift shows at the wrong time.
        /// </summary>
        public static float[,] ToLocal(float[,] week) => ToLocal(week, LocalAheadOfHomeNow);

        /// <summary>
        /// As ToLocal, with the offset worked out once by the caller. It is the same
        /// for the whole week.
        /// </summary>
        public static float[,] ToLocal(float[,] week, TimeSpan localAhead)
        {
            // No offset returns the same array, not a copy; otherwise a new array holding only the
            // first two columns.
            if (week == null || localAhead == TimeSpan.Zero) return week;
            var hours = (float)localAhead.TotalHours;
            var local = new float[week.GetLength(0), 2];
            for (var day = 0; day < week.GetLength(0); day++)
            {
                var start = week[day, 0];
                var end = week[day, 1];
                if (end <= start)
                {
                    // A shift that runs past midnight is kept as it stands; shifting it
                    // by hours alone could leave an end before its own start.
                    local[day, 0] = start;
                    local[day, 1] = end;
                    continue;
                }
                // Clamped to the day, so a shift pushed past either end is cut at 0 or 24.
                // Example: 20–23 with three hours ahead becomes 23–24.
                start = Math.Max(0f, Math.Min(24f, start + hours));
                end = Math.Max(0f, Math.Min(24f, end + hours));
                local[day, 0] = start;
                local[day, 1] = end;
            }
            return local;
        }

        /// <summary>
        /// A moment as told to the outside world: in the recurring zone where the
        /// PC is away from its own, and just its own time where it is not.
        /// </summary>
        public static string HomeRoundTrip(DateTime local)
        {
            var invariant = CultureInfo.InvariantCulture;
            // A moment that is already Utc is a real instant and round-trips as itself.
            // Nothing to translate at all where the PC is in the recurring zone.
            if (!IsAway || local.Kind == DateTimeKind.Utc) return local.ToString("O", invariant);
            // A clock time that cannot be placed in the PC's own zone is written as it stands.
            DateTime utc;
            // Unspecified makes the converter read the value as PC clock time whatever its kind; a
            // time the PC's zone skips throws and is written unconverted.
            try { utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local); }
            catch (ArgumentException) { return local.ToString("O", invariant); }
            var recurring = TimeZoneInfo.ConvertTimeFromUtc(utc, HomeZone);
            var plain = recurring.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", invariant);
            // A Local value carries the home zone's offset, so it reads back as the
            // instant it was.
            if (local.Kind != DateTimeKind.Local) return plain;
            var offset = HomeZone.GetUtcOffset(utc);
            // The offset is formatted as an absolute duration, so its sign is added by hand.
            // Example: minus five hours gives "-05:00".
            return plain + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hh':'mm", invariant);
        }

        /// <summary>
        /// The inverse of HomeRoundTrip: a moment someone set up in the home zone,
        /// turned round to this PC's own clock so it lines up with the rest of the
        /// planning. Where the PC is at home there is nothing to turn round, and
        /// the moment stands as it was written.
        /// </summary>
        public static DateTime? FromHomeRoundTrip(string text)
        {
            var invariant = CultureInfo.InvariantCulture;
            if (string.IsNullOrEmpty(text)) return null;
            // A stamp ending in Z or an offset names its own instant.
            if (text.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(text, @"[+-]\d\d:\d\d$"))
                return DateTimeOffset.TryParse(text, invariant, DateTimeStyles.None, out var absolute) ? absolute.LocalDateTime : (DateTime?)null;
            if (!DateTime.TryParse(text, invariant, DateTimeStyles.None, out var home)) return null;
            if (!IsAway) return home;
            // The stamp has no zone of its own; it is the home zone's clock as
            // HomeRoundTrip wrote it, and that is the zone it should be read as.
            try { return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(home, DateTimeKind.Unspecified), HomeZone, TimeZoneInfo.Local); }
            catch (ArgumentException) { return home; }
        }

        /// <summary>
        /// As ToLocal, for a single whole hour written in the home zone.
        /// </summary>
        public static int ToLocalHour(int homeHour) => ToLocalHour(homeHour, LocalAheadOfHomeNow);

        /// <summary>ToLocalHour, with the offset worked out by the caller.</summary>
        public static int ToLocalHour(int homeHour, TimeSpan localAhead)
        {
            if (localAhead == TimeSpan.Zero) return homeHour;
            // Rounded to a whole hour, so a half-hour offset moves 9 by 5.5 to 15 (rounding to
            // even), then clamped to 0–24.
            var hour = (int)Math.Round(homeHour + localAhead.TotalHours);
            return Math.Max(0, Math.Min(24, hour));
        }
    }
}
