using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Tasks;
using MyPACore;

namespace MyPA
{
    /// <summary>One suggested zone: the thing it is called, the three letters behind it, and the time there now.</summary>
    internal sealed class TimeZoneRow
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Short { get; set; }
        public string Now { get; set; }
    }

    /// <summary>
    /// The zone list, kept apart from the popup: what to show for a given search (or for none) is decided here.
    ///
    /// <para><b>Nothing typed</b> means the zone given first, the local zone, recents – the zone used last is
    /// what is wanted again – then a handful of common ones. <b>Something typed</b> means the search results.</para>
    /// </summary>
    internal static class TimeZoneRows
    {
        private const int MostRecentZones = 5;

        public static List<TimeZoneRow> For(string text, DateTime at, string first = null)
        {
            var rows = new List<TimeZoneRow>();
            // Ids compare case-insensitively, so a zone reached twice, as first, local, recent or
            // common, is listed only once, at its first place.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void add(TimeZoneInfo zone, string label)
            {
                if (zone == null || !seen.Add(zone.Id)) return;
                rows.Add(new TimeZoneRow
                {
                    Id = zone.Id,
                    Label = label,
                    Short = TimeZoneNames.ShortName(zone, at),
                    Now = "now " + TimeFormat.Short(TimeZoneInfo.ConvertTime(DateTime.Now, zone))
                });
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                // The given zone comes before the local one, and Name marks it "Here" if it is the
                // local zone too.
                if (!string.IsNullOrEmpty(first)) add(TimeZoneNames.Find(first), Name(TimeZoneNames.Find(first)));
                add(TimeZoneInfo.Local, "Here · " + TimeZoneNames.LabelFor(TimeZoneInfo.Local));
                foreach (string recent in Recent())
                    add(TimeZoneNames.Find(recent), TimeZoneNames.LabelFor(TimeZoneNames.Find(recent)));
                foreach (string id in CommonZoneIds)
                    add(TimeZoneNames.Find(id), TimeZoneNames.LabelFor(TimeZoneNames.Find(id)));
            }
            else
            {
                // Search results are limited to 14.
                foreach (TimeZoneNames.Match match in TimeZoneNames.Search(text, 14))
                {
                    // Matched on a place name rather than the zone's display name: show the place as well.
                    bool location = !string.Equals(match.Via, match.Zone.DisplayName, StringComparison.Ordinal)
                                    && match.Via.Length > 4 && char.IsLetter(match.Via[0]) &&
                                    match.Via.Any(char.IsLower);
                    add(match.Zone, location ? match.Via + " · " + match.Label : match.Label);
                }
            }
            return rows;
        }

        /// <summary>A zone's label, marked "Here" when it is the local zone.</summary>
        public static string Name(TimeZoneInfo zone)
        {
            if (zone == null) return string.Empty;
            return string.Equals(zone.Id, TimeZoneInfo.Local.Id, StringComparison.OrdinalIgnoreCase)
                ? "Here · " + TimeZoneNames.LabelFor(zone)
                : TimeZoneNames.LabelFor(zone);
        }

        /// <summary>Zone ids used recently, first the most recent.</summary>
        public static IEnumerable<string> Recent() =>
            (MyPACore.Properties.Settings.Default.RecentTimeZoneIds ?? string.Empty)
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Take(MostRecentZones);

        public static void Remember(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            var ids = new List<string> { id };
            // The chosen id goes first and any earlier copy of it is removed, so the list stays
            // free of duplicates in most-recent order.
            ids.AddRange(Recent().Where(x => !string.Equals(x, id, StringComparison.OrdinalIgnoreCase)));
            try
            {
                MyPACore.Properties.Settings.Default.RecentTimeZoneIds = string.Join("|", ids.Take(MostRecentZones));
                MyPACore.Properties.Settings.Default.Save();
            }
            catch (Exception ex) { Logger.LogVerbose($"Could not remember the time zone just used: {ex.Message}"); }
        }

        private static readonly string[] CommonZoneIds = new[]
        {
            "UTC", "GMT Standard Time", "W. Europe Standard Time", "Eastern Standard Time",
            "Central Standard Time", "Mountain Standard Time", "Pacific Standard Time", "India Standard Time",
            "Singapore Standard Time", "Tokyo Standard Time", "AUS Eastern Standard Time"
        };
    }
}
