using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MyPA
{
    /// <summary>
    /// Plain-English time-zone words → a real Windows <see cref="TimeZoneInfo"/>, and back
    /// again for display.
    ///   GOTCHA — Windows time-zone *ids* are English-locale bound. On a German,
    ///   French or Japanese Windows the display names are localised, so a phrase built at
    ///   runtime never resolves there. This class ships the canonical English ids
    ///   hard-wired for exactly that reason.
    /// </summary>
    public static class TimeZoneNames
    {
        /// <summary>
        /// One search hit: the zone, its display label, and the text that produced the match
        /// (abbreviation, place, offset or display name).
        /// </summary>
        public sealed class Match
        {
            public Match(TimeZoneInfo zone, string label, string via) { Zone = zone; Label = label; Via = via; }
            public TimeZoneInfo Zone { get; }
            public string Label { get; }
            public string Via { get; }
        }

        private static readonly (string Word, string ZoneId)[] Abbreviations =
        {
            ("UTC", "UTC"), ("Z", "UTC"),
            ("GMT", "GMT Standard Time"), ("BST", "GMT Standard Time"), ("UK", "GMT Standard Time"),
            ("WET", "GMT Standard Time"), ("WEST", "GMT Standard Time"),
            // IST is three rival zones — India is by far the most common diary context.
            ("IST", "India Standard Time"), ("IST", "Israel Standard Time"), ("IST", "GMT Standard Time"),
            ("CET", "W. Europe Standard Time"), ("CEST", "W. Europe Standard Time"),
            ("EET", "GTB Standard Time"), ("EEST", "GTB Standard Time"),
            ("MSK", "Russian Standard Time"),
            ("GST", "Arabian Standard Time"),
            ("PKT", "Pakistan Standard Time"),
            ("SGT", "Singapore Standard Time"),
            ("HKT", "China Standard Time"),
            ("JST", "Tokyo Standard Time"),
            ("KST", "Korea Standard Time"),
            ("AEST", "AUS Eastern Standard Time"), ("AEDT", "AUS Eastern Standard Time"), ("AET", "AUS Eastern Standard Time"),
            ("ACST", "Cen. Australia Standard Time"), ("ACDT", "Cen. Australia Standard Time"),
            ("AWST", "W. Australia Standard Time"),
            ("NZST", "New Zealand Standard Time"), ("NZDT", "New Zealand Standard Time"),
            ("SAST", "South Africa Standard Time"), ("CAT", "South Africa Standard Time"),
            ("EAT", "E. Africa Standard Time"),
            ("WAT", "W. Central Africa Standard Time"),
            ("IDT", "Israel Standard Time"),
            ("EST", "Eastern Standard Time"), ("EDT", "Eastern Standard Time"), ("ET", "Eastern Standard Time"),
            ("CST", "Central Standard Time"), ("CDT", "Central Standard Time"), ("CT", "Central Standard Time"),
            ("CST", "China Standard Time"),
            ("MST", "Mountain Standard Time"), ("MDT", "Mountain Standard Time"), ("MT", "Mountain Standard Time"),
            ("PST", "Pacific Standard Time"), ("PDT", "Pacific Standard Time"), ("PT", "Pacific Standard Time"),
            ("AKST", "Alaskan Standard Time"), ("AKDT", "Alaskan Standard Time"),
            ("HST", "Hawaiian Standard Time"),
            ("AST", "Atlantic Standard Time"), ("ADT", "Atlantic Standard Time"),
            ("BRT", "E. South America Standard Time"),
            ("ART", "Argentina Standard Time"),
        };

        // Where people actually say it. Matched whole, so table order only matters for search.
        private static readonly (string Place, string ZoneId)[] Places =
        {
            ("london", "GMT Standard Time"), ("dublin", "GMT Standard Time"), ("lisbon", "GMT Standard Time"),
            ("edinburgh", "GMT Standard Time"), ("uk", "GMT Standard Time"), ("ireland", "GMT Standard Time"),
            ("paris", "W. Europe Standard Time"), ("berlin", "W. Europe Standard Time"),
            ("madrid", "W. Europe Standard Time"), ("rome", "W. Europe Standard Time"),
            ("amsterdam", "W. Europe Standard Time"), ("brussels", "W. Europe Standard Time"),
            ("zurich", "W. Europe Standard Time"), ("geneva", "W. Europe Standard Time"),
            ("vienna", "W. Europe Standard Time"), ("stockholm", "W. Europe Standard Time"),
            ("oslo", "W. Europe Standard Time"), ("copenhagen", "W. Europe Standard Time"),
            ("milan", "W. Europe Standard Time"), ("munich", "W. Europe Standard Time"),
            ("frankfurt", "W. Europe Standard Time"), ("barcelona", "W. Europe Standard Time"),
            ("central europe", "W. Europe Standard Time"), ("europe", "W. Europe Standard Time"),
            ("germany", "W. Europe Standard Time"), ("france", "W. Europe Standard Time"),
            ("spain", "W. Europe Standard Time"), ("italy", "W. Europe Standard Time"),
            ("netherlands", "W. Europe Standard Time"),
            ("warsaw", "Central European Standard Time"), ("prague", "Central Europe Standard Time"),
            ("budapest", "Central Europe Standard Time"),
            ("athens", "GTB Standard Time"), ("bucharest", "GTB Standard Time"),
            ("helsinki", "FLE Standard Time"), ("kyiv", "FLE Standard Time"), ("kiev", "FLE Standard Time"),
            ("riga", "FLE Standard Time"),
            ("istanbul", "Turkey Standard Time"),
            ("moscow", "Russian Standard Time"),
            ("cairo", "Egypt Standard Time"),
            ("johannesburg", "South Africa Standard Time"), ("cape town", "South Africa Standard Time"),
            ("nairobi", "E. Africa Standard Time"),
            ("lagos", "W. Central Africa Standard Time"),
            ("tel aviv", "Israel Standard Time"), ("jerusalem", "Israel Standard Time"), ("israel", "Israel Standard Time"),
            ("dubai", "Arabian Standard Time"), ("abu dhabi", "Arabian Standard Time"),
            ("riyadh", "Arab Standard Time"), ("doha", "Arab Standard Time"),
            ("karachi", "Pakistan Standard Time"), ("pakistan", "Pakistan Standard Time"),
            ("mumbai", "India Standard Time"), ("delhi", "India Standard Time"), ("new delhi", "India Standard Time"),
            ("bangalore", "India Standard Time"), ("bengaluru", "India Standard Time"), ("chennai", "India Standard Time"),
            ("hyderabad", "India Standard Time"), ("pune", "India Standard Time"), ("india", "India Standard Time"),
            ("dhaka", "Bangladesh Standard Time"),
            ("bangkok", "SE Asia Standard Time"), ("jakarta", "SE Asia Standard Time"),
            ("singapore", "Singapore Standard Time"), ("kuala lumpur", "Singapore Standard Time"), ("manila", "Singapore Standard Time"),
            ("hong kong", "China Standard Time"), ("shanghai", "China Standard Time"), ("beijing", "China Standard Time"),
            ("shenzhen", "China Standard Time"), ("china", "China Standard Time"),
            ("taipei", "Taipei Standard Time"),
            ("tokyo", "Tokyo Standard Time"), ("osaka", "Tokyo Standard Time"), ("japan", "Tokyo Standard Time"),
            ("seoul", "Korea Standard Time"), ("korea", "Korea Standard Time"),
            ("sydney", "AUS Eastern Standard Time"), ("melbourne", "AUS Eastern Standard Time"), ("canberra", "AUS Eastern Standard Time"),
            ("brisbane", "E. Australia Standard Time"),
            ("adelaide", "Cen. Australia Standard Time"),
            ("perth", "W. Australia Standard Time"),
            ("auckland", "New Zealand Standard Time"), ("wellington", "New Zealand Standard Time"), ("new zealand", "New Zealand Standard Time"),
            ("new york", "Eastern Standard Time"), ("boston", "Eastern Standard Time"), ("washington", "Eastern Standard Time"),
            ("miami", "Eastern Standard Time"), ("atlanta", "Eastern Standard Time"), ("toronto", "Eastern Standard Time"),
            ("montreal", "Eastern Standard Time"), ("eastern", "Eastern Standard Time"), ("east coast", "Eastern Standard Time"),
            ("chicago", "Central Standard Time"), ("dallas", "Central Standard Time"), ("houston", "Central Standard Time"),
            ("austin", "Central Standard Time"), ("minneapolis", "Central Standard Time"), ("central", "Central Standard Time"),
            ("denver", "Mountain Standard Time"), ("salt lake city", "Mountain Standard Time"), ("mountain", "Mountain Standard Time"),
            ("phoenix", "US Mountain Standard Time"), ("arizona", "US Mountain Standard Time"),
            ("los angeles", "Pacific Standard Time"), ("san francisco", "Pacific Standard Time"), ("seattle", "Pacific Standard Time"),
            ("san diego", "Pacific Standard Time"), ("vancouver", "Pacific Standard Time"), ("pacific", "Pacific Standard Time"),
            ("west coast", "Pacific Standard Time"), ("california", "Pacific Standard Time"),
            ("anchorage", "Alaskan Standard Time"), ("alaska", "Alaskan Standard Time"),
            ("honolulu", "Hawaiian Standard Time"), ("hawaii", "Hawaiian Standard Time"),
            ("mexico city", "Central Standard Time (Mexico)"),
            ("bogota", "SA Pacific Standard Time"), ("lima", "SA Pacific Standard Time"),
            ("santiago", "Pacific SA Standard Time"),
            ("buenos aires", "Argentina Standard Time"),
            ("sao paulo", "E. South America Standard Time"), ("são paulo", "E. South America Standard Time"), ("rio", "E. South America Standard Time"),
        };

        /// <summary>
        /// What a bare numeric offset maps to when no name is given ("+5:30" → India).
        /// Offsets are ambiguous in the other direction (UTC+0 names many zones), so the
        /// canonical ones are chosen deliberately.
        /// </summary>
        private static readonly (int Minutes, string ZoneId)[] PreferredByOffset =
        {
            (-10 * 60, "Hawaiian Standard Time"),
            (-9 * 60, "Alaskan Standard Time"),
            (-8 * 60, "Pacific Standard Time"),
            (-7 * 60, "Mountain Standard Time"),
            (-6 * 60, "Central Standard Time"),
            (-5 * 60, "Eastern Standard Time"),
            (-4 * 60, "Atlantic Standard Time"),
            (-3 * 60, "E. South America Standard Time"),
            (0, "UTC"),
            (1 * 60, "W. Europe Standard Time"),
            (2 * 60, "GTB Standard Time"),
            (3 * 60, "Russian Standard Time"),
            (4 * 60, "Arabian Standard Time"),
            (5 * 60, "Pakistan Standard Time"),
            (5 * 60 + 30, "India Standard Time"),
            (8 * 60, "China Standard Time"),
            (9 * 60, "Tokyo Standard Time"),
            (10 * 60, "AUS Eastern Standard Time"),
            (12 * 60, "New Zealand Standard Time"),
        };

        // "UTC+05:30", "UTC+5:30", "GMT-4", "+559"
        private static readonly Regex OffsetShape = new Regex(
            @"^(?:utc|gmt)?\s*(?<sign>[+-])\s*(?<h>\d{1,2})(?::?(?<m>\d{2}))?$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Filled lazily on first use and kept for the life of the process; a change to the system
        /// zones after that is not picked up.
        /// </summary>
        private static IReadOnlyCollection<TimeZoneInfo>? _systemZones;

        /// <summary>
        /// Resolve what "Tokyo", "JST", "IST", "Eastern time" and "UTC+9" all
        /// mean, or null if the phrase is not a time zone at all.
        /// Forgiving of a trailing "time"; a raw Windows zone id is accepted as a last resort.
        /// </summary>
        public static TimeZoneInfo? Resolve(string? text)
        {
            var key = Normalise(text);
            // Null, blank, or text that was only "time" or punctuation normalises to empty, and
            // that is never a zone.
            if (key.Length == 0) return null;

            if (string.Equals(key, "local", StringComparison.Ordinal) || string.Equals(key, "here", StringComparison.Ordinal))
                return TimeZoneInfo.Local;

            // Abbreviations win over places: "CST" is Central, never China Standard.
            // The Abbreviations table is the explicit winner — keep order.
            foreach (var (word, zoneId) in Abbreviations)
                if (string.Equals(word, key, StringComparison.OrdinalIgnoreCase)) return Find(zoneId);

            // Places is checked only after every abbreviation, so a word in both tables ("UK")
            // resolves through Abbreviations; a place is matched whole, so "new york city" falls
            // through to the offset and raw-id checks.
            foreach (var (place, zoneId) in Places)
                if (string.Equals(place, key, StringComparison.OrdinalIgnoreCase)) return Find(zoneId);

            var offset = OffsetShape.Match(key);
            if (offset.Success)
            {
                // Hours allow one or two digits and minutes are optional, so "+559" reads as 5 h
                // 59 min = 359; nothing limits the range, so "+99" becomes 5940 minutes and then
                // matches no zone.
                var minutes = int.Parse(offset.Groups["h"].Value) * 60
                            + (offset.Groups["m"].Success ? int.Parse(offset.Groups["m"].Value) : 0);
                if (offset.Groups["sign"].Value == "-") minutes = -minutes;
                return ByOffset(minutes);
            }

            // Only reached when nothing above matched; the raw trimmed text is used rather than
            // the normalised key, because normalising strips a trailing " time" and collapses
            // spaces, which would break an id typed out in full.
            return Find(text?.Trim());
        }

        /// <summary>True if the phrase names a zone we recognise.</summary>
        public static bool IsZoneWord(string? text)
        {
            var key = Normalise(text);
            // IsZoneWord has no raw-id fallback and requires a utc/gmt prefix on offsets, so a
            // value Resolve accepts ("+5:30", "Tokyo Standard Time") can still return false here.
            if (key.Length < 2) return false;        // a single letter is never taken as a zone
            return Abbreviations.Any(a => string.Equals(a.Word, key, StringComparison.OrdinalIgnoreCase))
                || Places.Any(p => string.Equals(p.Place, key, StringComparison.OrdinalIgnoreCase))
                || Regex.IsMatch(key, @"^(utc|gmt)\s*[+-]\s*\d{1,2}(:?\d{2})?$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Every plausible zone for a partial or full phrase, so the disambiguation screen
        /// can offer a short list instead of a dead end. Ordered most-likely first.
        /// </summary>
        public static IReadOnlyList<Match> Search(string? text, int most = 12)
        {
            var found = new List<Match>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var key = Normalise(text);
            if (key.Length == 0) return found;

            void Add(string id, string via)
            {
                // A zone id is offered once, under the first way it matched; later matches to the
                // same id add nothing. Once "most" entries are in, every further Add is ignored.
                if (found.Count >= most || string.IsNullOrEmpty(id) || !seen.Add(id)) return;
                var zone = Find(id);
                if (zone != null) found.Add(new Match(zone, LabelFor(zone), via));
            }

            // Abbreviation matches come first in the list
            foreach (var (word, zoneId) in Abbreviations)
            {
                if (!word.StartsWith(key, StringComparison.OrdinalIgnoreCase)) continue;
                Add(zoneId, word);
            }

            foreach (var (place, zoneId) in Places)
            {
                // Also matches the start of any later word, so "fran" finds both "san francisco"
                // and "france".
                var matches = place.StartsWith(key, StringComparison.OrdinalIgnoreCase)
                           || place.Split(' ').Any(w => w.StartsWith(key, StringComparison.OrdinalIgnoreCase));
                if (!matches) continue;

                Add(zoneId, System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(place));
            }

            // Numeric offset match — zones seen above are skipped
            var offset = OffsetShape.Match(key);
            if (offset.Success)
            {
                var minutes = int.Parse(offset.Groups["h"].Value) * 60
                            + (offset.Groups["m"].Success ? int.Parse(offset.Groups["m"].Value) : 0);
                if (offset.Groups["sign"].Value == "-") minutes = -minutes;
                // BaseUtcOffset is the standard offset, so "UTC-4" lists zones whose winter offset
                // is -4, not zones that are at -4 only during summer.
                foreach (var zone in SystemZones().Where(z => (int)z.BaseUtcOffset.TotalMinutes == minutes))
                    Add(zone.Id, OffsetText(TimeSpan.FromMinutes(minutes)));
            }

            // Direct substring match against all system zone display names (fallback)
            if (key.Length >= 3)
            {
                // Display names are localised on non-English Windows, so this fallback can match
                // different text depending on the machine's language.
                foreach (var zone in SystemZones().Where(z => z.DisplayName.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0))
                    Add(zone.Id, zone.DisplayName);
            }

            return found;
        }

        /// <summary>The short name a zone answers to *right now* — "EST" in January, "EDT" in July —
        /// which is the form people actually read a meeting time in.</summary>
        public static string ShortName(TimeZoneInfo? zone, DateTime at)
        {
            if (zone is null) return string.Empty;
            // "UTC" is returned before the table lookup, because the table also maps "Z" to that
            // id.
            if (string.Equals(zone.Id, "UTC", StringComparison.OrdinalIgnoreCase)) return "UTC";

            // IsDaylightSavingTime is asked with an Unspecified time so "at" is read as wall-clock
            // in "zone", not shifted by its Kind; zones without DST never take the daylight name.
            var daylight = zone.SupportsDaylightSavingTime && zone.IsDaylightSavingTime(DateTime.SpecifyKind(at, DateTimeKind.Unspecified));

            var names = Abbreviations.Where(a => string.Equals(a.ZoneId, zone.Id, StringComparison.OrdinalIgnoreCase))
                                     .Select(a => a.Word).ToList();
            // The daylight-name rule is an "ends with DT" test plus a fixed list of summer names;
            // a new summer abbreviation that does not end in DT must be added to both lists here,
            // or it will be treated as a winter name.
            if (names.Count > 0)
                return (daylight
                        ? names.FirstOrDefault(n => n.EndsWith("DT", StringComparison.Ordinal) || n == "BST" || n == "CEST" || n == "EEST" || n == "WEST" || n == "IDT")
                        : names.FirstOrDefault(n => !n.EndsWith("DT", StringComparison.Ordinal) && n != "BST" && n != "CEST" && n != "EEST" && n != "WEST" && n != "IDT"))
                       ?? names[0];

            return OffsetText(zone.GetUtcOffset(DateTime.SpecifyKind(at, DateTimeKind.Unspecified)));
        }

        /// <summary>The human label for a zone — its display name without the
        /// "(UTC…)" prefix, falling back to the zone id.</summary>
        public static string LabelFor(TimeZoneInfo? zone)
        {
            if (zone is null) return string.Empty;
            if (string.Equals(zone.Id, "UTC", StringComparison.OrdinalIgnoreCase)) return "UTC";
            // "(UTC+05:30) Chennai, Kolkata…" → "Chennai, Kolkata…"
            var clean = Regex.Replace(zone.DisplayName ?? zone.Id, @"^\(UTC[^)]*\)\s*", string.Empty).Trim();
            // A display name made up only of the "(UTC…)" prefix would leave nothing, so the id is
            // used.
            return clean.Length > 0 ? clean : zone.Id;
        }

        /// <summary>
        /// The wall-clock time in <paramref name="to"/> of a wall-clock time in
        /// <paramref name="from"/> — the one conversion the whole feature is about.
        /// Uses the *target* date, not today: a 9 AM in May and a 9 AM in December can
        /// differ by an hour if one zone observes daylight saving and the other doesn't.
        /// </summary>
        public static DateTime Convert(DateTime wall, TimeZoneInfo? from, TimeZoneInfo? to)
        {
            // Equal ids return the input unchanged, Kind included; every other path returns
            // Unspecified, so callers should not rely on Kind surviving.
            if (from is null || to is null || from.Id == to.Id) return wall;
            var sourceWall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
            // A time that falls in a spring-forward gap has no reading in the source zone.
            if (from.IsInvalidTime(sourceWall)) sourceWall = sourceWall.AddHours(1);
            // ConvertTime reads Unspecified as a time in "from"; forcing Unspecified again on the
            // way out keeps the result a plain wall-clock value rather than Utc or Local.
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(sourceWall, from, to), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Find a system zone by id without throwing. <see cref="TimeZoneInfo.FindSystemTimeZoneById"/>
        /// throws for ids Windows does not register or cannot read; those resolve to null here.
        /// </summary>
        public static TimeZoneInfo? Find(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                return null;
            }
            catch (InvalidTimeZoneException)
            {
                return null;
            }
        }

        private static TimeZoneInfo? ByOffset(int minutes)
        {
            // Prefer the canonical zone for a named offset (India for +5:30)...
            foreach (var (offset, zoneId) in PreferredByOffset)
                if (offset == minutes && Find(zoneId) is { } zone) return zone;

            // ...otherwise any registered zone at that offset.
            return SystemZones().FirstOrDefault(z => (int)z.BaseUtcOffset.TotalMinutes == minutes);
        }

        private static string OffsetText(TimeSpan offset)
        {
            var sign = offset < TimeSpan.Zero ? "-" : "+";
            // Duration makes the value positive so that hours and minutes print without a second
            // sign: -03:30 → "UTC-3:30", +09:00 → "UTC+9".
            offset = offset.Duration();
            return offset.Minutes == 0
                ? $"UTC{sign}{(int)offset.TotalHours}"
                : $"UTC{sign}{(int)offset.TotalHours}:{offset.Minutes:00}";
        }

        /// <summary>
        /// Trims, drops one trailing "." or ",", strips a final " time" ("Eastern time" →
        /// "Eastern"), then collapses runs of whitespace into single spaces. Case is left as is;
        /// callers compare ignoring case.
        /// </summary>
        private static string Normalise(string? text) =>
            Regex.Replace(Regex.Replace((text ?? string.Empty).Trim().TrimEnd('.', ','), @"\s+time$", string.Empty, RegexOptions.IgnoreCase), @"\s+", " ");

        private static IReadOnlyCollection<TimeZoneInfo> SystemZones() =>
            _systemZones ??= TimeZoneInfo.GetSystemTimeZones();
    }
}
