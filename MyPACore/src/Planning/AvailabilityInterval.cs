using System;

namespace MyPA.Planning
{
    /// <summary>A stretch of time somebody is not simply free, and why.</summary>
    public sealed class AvailabilityInterval
    {
        public AvailabilityInterval(DateTime start, DateTime end, Availability status, string note = null)
        {
            Start = start;
            End = end;
            Status = status;
            Note = note;
        }

        public DateTime Start { get; }
        public DateTime End { get; }
        public Availability Status { get; }

        /// <summary>What it is, in words, where that is known: an appointment's title.</summary>
        public string Note { get; }

        /// <summary>Shares time with the window; touching at an end is not overlapping.</summary>
        public bool Overlaps(DateTime start, DateTime end) => Start < end && End > start;
    }
}
