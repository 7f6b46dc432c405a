using System;
using System.Globalization;

namespace MyPA.Tasks
{
    /// <summary>
    /// A whole number of 15-minute slots on one day: what an agenda drag
    /// selected.
    /// </summary>
    public sealed class AgendaRangeSelection
    {
        public const int SlotMinutes = 15;
        /// <summary>
        /// 96 slots of 15 minutes make 24 hours, so slot 95 ends at midnight.
        /// </summary>
        public const int SlotsPerDay = 96;

        private AgendaRangeSelection(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; }
        public DateTime End { get; }

        /// <summary>How long it is - what the card's estimate becomes.</summary>
        public int Minutes => (int)Math.Round((End - Start).TotalMinutes);

        /// <summary>
        /// Anchor slot and current slot of a drag, whichever way the pointer
        /// went. Both slots are kept within the day and selected whole.
        /// </summary>
        public static AgendaRangeSelection FromSlots(DateTime date, int anchorSlot, int currentSlot)
        {
            // Ordering first lets an upward drag give the same range as a downward one.
            var first = Math.Min(anchorSlot, currentSlot);
            var last = Math.Max(anchorSlot, currentSlot);

            first = Clamp(first);
            last = Clamp(last);

            var start = date.Date.AddMinutes(first * SlotMinutes);
            // The last slot is included whole: slots 36 to 41 give 9:00 to 10:30, 90 minutes.
            var end = date.Date.AddMinutes((last + 1) * SlotMinutes);
            return new AgendaRangeSelection(start, end);
        }

        /// <summary>Which slot a y position on the agenda's day column is in. 15 minutes tall.</summary>
        public static int SlotAt(double y, double minuteHeight)
        {
            var slot = SlotMinutes * minuteHeight;
            // A zero or negative scale would divide by zero below, so the top slot is returned
            // instead.
            if (slot <= 0) return 0;
            // Floor keeps a y just above a slot border in that slot; points outside the column are
            // clamped to the first or last slot.
            return Clamp((int)Math.Floor(y / slot));
        }

        /// <summary>The y where a slot starts. <see cref="SlotAt"/>'s inverse at its top edge.</summary>
        public static double TopOfSlot(int slot, double minuteHeight) => Clamp(slot) * SlotMinutes * minuteHeight;

        private static int Clamp(int slot)
        {
            if (slot < 0) return 0;
            if (slot > SlotsPerDay - 1) return SlotsPerDay - 1;
            return slot;
        }

        /// <summary>
        /// The panel's one-line description of what a drag has selected, in the
        /// culture the system shows times in: "9:00 am – 10:30 am  ·  1h 30m".
        /// </summary>
        public string Describe()
        {
            var culture = CultureInfo.CurrentCulture;
            return Start.ToString("t", culture) + " – " + End.ToString("t", culture) + "  ·  " + DescribeLength();
        }

        private string DescribeLength()
        {
            var minutes = Minutes;
            if (minutes < 60) return $"{minutes} min";
            // 60 gives "1 hour", 120 gives "2 hours", 90 gives "1h 30m".
            if (minutes % 60 == 0) return minutes == 60 ? "1 hour" : $"{minutes / 60} hours";
            return $"{minutes / 60}h {minutes % 60}m";
        }
    }
}
