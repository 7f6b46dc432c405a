using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA
{
    /// <summary>
    /// One day of the plan: its quarter-hour slots in start order and the work location set for it.
    /// </summary>
    public class TaskDay
    {
        public DateTime Date;
        public List<TaskSlot> Slots = new List<TaskSlot>();
        // Null when no work location has been set for the day.
        public WorkLocation? Location;

        /// <summary>
        /// Minutes still free on the day: what each slot has left of its quarter hour.
        /// </summary>
        public int TotalMinutesAvailable => Slots.Sum(s => Math.Max(0, 15 - s.TimeUsedUp));
    }
}
