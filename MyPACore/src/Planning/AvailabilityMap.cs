using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// Somebody's calendar over a known span, as the stretches in it that are not free. Time inside
    /// the span that no stretch covers is free; time outside it is unknown.
    /// </summary>
    public sealed class AvailabilityMap
    {
        public AvailabilityMap(DateTime from, DateTime until, IEnumerable<AvailabilityInterval> intervals)
        {
            From = from;
            Until = until;
            Intervals = (intervals ?? Enumerable.Empty<AvailabilityInterval>())
                .Where(i => i != null && i.End > i.Start && i.Status != Availability.Free)
                .OrderBy(i => i.Start)
                .ToList();
        }

        /// <summary>The start of the span the map knows about.</summary>
        public DateTime From { get; }

        /// <summary>The end of the span the map knows about.</summary>
        public DateTime Until { get; }

        public IReadOnlyList<AvailabilityInterval> Intervals { get; }

        /// <summary>
        /// Reads Outlook's free/busy string: one digit per slot of <paramref name="slotMinutes"/>
        /// from <paramref name="from"/>, 0 free, 1 tentative, 2 busy, 3 out of office, 4 working
        /// elsewhere, anything else unknown. Runs of the same digit become one stretch.
        /// </summary>
        public static AvailabilityMap FromFreeBusy(string freeBusy, DateTime from, int slotMinutes)
        {
            freeBusy = freeBusy ?? string.Empty;
            if (slotMinutes <= 0) slotMinutes = 15;
            var slot = TimeSpan.FromMinutes(slotMinutes);
            var intervals = new List<AvailabilityInterval>();
            int runStart = 0;
            for (int i = 1; i <= freeBusy.Length; i++)
            {
                if (i < freeBusy.Length && freeBusy[i] == freeBusy[runStart]) continue;
                var status = StatusOf(freeBusy[runStart]);
                if (status != Availability.Free)
                    intervals.Add(new AvailabilityInterval(
                        from + TimeSpan.FromTicks(slot.Ticks * runStart),
                        from + TimeSpan.FromTicks(slot.Ticks * i),
                        status));
                runStart = i;
            }
            return new AvailabilityMap(from, from + TimeSpan.FromTicks(slot.Ticks * freeBusy.Length), intervals);
        }

        private static Availability StatusOf(char code)
        {
            switch (code)
            {
                case '0': return Availability.Free;
                case '1': return Availability.Tentative;
                case '2': return Availability.Busy;
                case '3': return Availability.OutOfOffice;
                case '4': return Availability.WorkingElsewhere;
                default: return Availability.Unknown;
            }
        }

        /// <summary>
        /// The worst state anywhere in the window, with the stretch that gives it (null where it is
        /// plain free, or unknown because the window runs outside the map). From worst: out of
        /// office, busy, tentative, unknown, working elsewhere, free.
        /// </summary>
        public Availability StatusOver(DateTime start, DateTime end, out AvailabilityInterval at)
        {
            at = null;
            var worst = start < From || end > Until ? Availability.Unknown : Availability.Free;
            foreach (var interval in Intervals)
            {
                if (interval.Start >= end) break;
                if (!interval.Overlaps(start, end)) continue;
                if (Rank(interval.Status) <= Rank(worst)) continue;
                worst = interval.Status;
                at = interval;
            }
            return worst;
        }

        private static int Rank(Availability status)
        {
            switch (status)
            {
                case Availability.OutOfOffice: return 5;
                case Availability.Busy: return 4;
                case Availability.Tentative: return 3;
                case Availability.Unknown: return 2;
                case Availability.WorkingElsewhere: return 1;
                default: return 0;
            }
        }
    }
}
