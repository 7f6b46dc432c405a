using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MyPA.Planning
{
    /// <summary>
    /// A place meetings have been held at, or are booked at.
    /// </summary>
    /// <param name="Name">The location text, tidied, in the spelling of its latest booking.</param>
    /// <param name="LastUsed">The latest booking that is not in the future; null when there is none.</param>
    /// <param name="NextUse">The earliest booking still ahead; null when there is none.</param>
    /// <param name="Count">How many bookings there are at it.</param>
    public sealed class PlaceUse
    {
        public PlaceUse(string name, DateTime? lastUsed, DateTime? nextUse, int count)
        {
            Name = name;
            LastUsed = lastUsed;
            NextUse = nextUse;
            Count = count;
        }

        public string Name { get; }
        public DateTime? LastUsed { get; }
        public DateTime? NextUse { get; }
        public int Count { get; }
    }

    /// <summary>
    /// A bookable room or resource: its name and its address.
    /// </summary>
    public sealed class MeetingRoom
    {
        public MeetingRoom(string name, string address)
        {
            Name = name ?? string.Empty;
            Address = address ?? string.Empty;
        }

        public string Name { get; }
        /// <summary>The room's address; empty when none was given.</summary>
        public string Address { get; }
    }

    /// <summary>
    /// The places meetings have recently been held at, derived from the appointments
    /// themselves rather than kept as a list of its own.
    /// </summary>
    public static class PlaceHistory
    {
        /// <summary>
        /// The physical places of the given appointments, one entry per place, ordered:
        /// places already used first, most recently used first; then by the nearest
        /// coming booking; then by how often they were booked.
        /// Generated appointments, empty or overlong locations and online locations are skipped.
        /// </summary>
        public static IReadOnlyList<PlaceUse> RecentPlaces(
            IEnumerable<OutlookAppointment> appointments, DateTime now, Func<string, bool> isOnline, int most = 50)
        {
            // Keyed case-insensitively on the tidied text. Latest tracks the newest booking
            // whether past or future and decides whose spelling is kept, because Text is replaced
            // only when a booking is newer.
            var places = new Dictionary<string, (string Text, DateTime? LastUsed, DateTime? NextUse, DateTime Latest, int Count)>(StringComparer.OrdinalIgnoreCase);
            foreach (OutlookAppointment item in appointments ?? Enumerable.Empty<OutlookAppointment>())
            {
                if (item == null || item.Generated) continue;
                string text = Tidy(item.Location);
                // Locations over 120 characters are skipped, as are empty ones.
                if (text.Length == 0 || text.Length > 120) continue;
                if (isOnline != null && isOnline(text)) continue;

                // Keyed without case — "Kantine Festival" and "KANTINE FESTIVAL" booked
                // twice is one place — but the name offered afterwards is the most
                // recent one written.
                DateTime when = item.StartTime;
                // A booking starting exactly at now counts as used, not as coming.
                bool past = when <= now;
                // A new place starts with Latest at DateTime.MinValue, so its first booking always
                // sets the spelling.
                if (!places.TryGetValue(text, out var place))
                    place = (text, null, null, DateTime.MinValue, 0);

                // LastUsed keeps the newest past start and NextUse the earliest future start. For
                // past 1 Mar and 5 Mar and future 10 Mar and 20 Mar with now 7 Mar, they come out
                // as 5 Mar and 10 Mar.
                DateTime? lastUsed = past && (!place.LastUsed.HasValue || when > place.LastUsed) ? when : place.LastUsed;
                DateTime? nextUse = !past && (!place.NextUse.HasValue || when < place.NextUse) ? when : place.NextUse;

                places[text] = (when > place.Latest ? text : place.Text, lastUsed, nextUse,
                    when > place.Latest ? when : place.Latest, place.Count + 1);
            }

            // Places with a past booking sort before places only booked ahead, then by recency,
            // then by the soonest coming booking, with frequency last; MinValue and MaxValue push
            // missing dates to the end of their group.
            return places.Values
                .OrderByDescending(v => v.LastUsed.HasValue)
                .ThenByDescending(v => v.LastUsed ?? DateTime.MinValue)
                .ThenBy(v => v.NextUse ?? DateTime.MaxValue)
                .ThenByDescending(v => v.Count)
                .Take(most)
                .Select(v => new PlaceUse(v.Text, v.LastUsed, v.NextUse, v.Count))
                .ToList();
        }

        /// <summary>
        /// The places whose name contains what was typed, in the order given. An empty text
        /// gives the first of all of them.
        ///
        /// <param name="text">What has been typed; empty or blank asks for all of them.</param>
        /// </summary>
        public static IReadOnlyList<PlaceUse> Search(IReadOnlyList<PlaceUse> places, string text, int most = 8)
        {
            // The typed text is tidied like the names, so double spaces still match.
            string key = Tidy(text);
            if (places == null) return Array.Empty<PlaceUse>();
            // An empty key returns the first entries in their existing order, which is the ranking
            // from RecentPlaces.
            if (key.Length == 0) return places.Take(most).ToList();

            // The word-start test adds nothing a match on a whole word would not already find
            // through the substring test; together they allow any substring match.
            return places
                .Where(p => p.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            p.Name.Split(' ').Any(w => w.StartsWith(key, StringComparison.OrdinalIgnoreCase)))
                .Take(most)
                .ToList();
        }

        /// <summary>What is known about a place, in one line: when it was last or is next used and how often.</summary>
        public static string Describe(PlaceUse place, DateTime now)
        {
            if (place == null) return string.Empty;

            string when;
            if (place.LastUsed.HasValue)
            {
                DateTime then = place.LastUsed.Value;
                // Only "yesterday" is named for past dates and only "tomorrow" for coming ones.
                // Dates in the current year omit the year, so 5 Mar reads "Thu 5 Mar" this year
                // and "5 Mar 2024" otherwise, in the current culture.
                when = then.Date == now.Date ? "today"
                     : then.Date == now.Date.AddDays(-1) ? "yesterday"
                     : then.ToString(then.Year == now.Year ? "ddd d MMM" : "d MMM yyyy");
            }
            else if (place.NextUse.HasValue)
            {
                DateTime then = place.NextUse.Value;
                when = "booked for " + (then.Date == now.Date ? "today"
                     : then.Date == now.Date.AddDays(1) ? "tomorrow"
                     : then.ToString(then.Year == now.Year ? "ddd d MMM" : "d MMM yyyy"));
            }
            else return string.Empty;

            // A single booking shows no count, so this gives "yesterday" or "yesterday · 3 times".
            string how = place.Count == 1 ? string.Empty : " · " + place.Count + " times";
            return when + how;
        }

        private static string Tidy(string text) =>
            Regex.Replace((text ?? string.Empty).Trim(), @"\s+", " ");
    }
}
