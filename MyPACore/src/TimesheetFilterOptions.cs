/*
 * Holds the switches and times used to filter and shape a timesheet day, with defaults of a
 * 09:00–17:30 workday, five-minute buffers on each side and all three accounts included.
 */
using System;

namespace MyPA
{
    public sealed class TimesheetFilterOptions
    {
        public bool IncludeBuffer { get; set; }
        public bool IncludePrimaryAccount { get; set; } = true;
        public bool IncludeSecondaryAccount { get; set; } = true;
        public bool IncludePersonalAccount { get; set; } = true;
        public TimesheetMultiCategoryPolicy MultiCategoryPolicy { get; set; }
        public int BufferBeforeMinutes { get; set; } = 5;
        public int BufferAfterMinutes { get; set; } = 5;
        public TimeSpan WorkdayStart { get; set; } = new TimeSpan(9, 0, 0);
        public TimeSpan WorkdayEnd { get; set; } = new TimeSpan(17, 30, 0);

        /// <summary>
        /// A null settings object gives the defaults; otherwise the buffer, category policy and
        /// workday values are copied, while the three account switches keep their default of true.
        /// </summary>
        public static TimesheetFilterOptions FromSettings(TimesheetSettings settings)
        {
            if (settings == null)
            {
                return new TimesheetFilterOptions();
            }

            return new TimesheetFilterOptions
            {
                IncludeBuffer = settings.IncludeBuffer,
                MultiCategoryPolicy = settings.MultiCategoryPolicy,
                BufferBeforeMinutes = settings.BufferBeforeMinutes,
                BufferAfterMinutes = settings.BufferAfterMinutes,
                WorkdayStart = settings.WorkdayStart,
                WorkdayEnd = settings.WorkdayEnd
            };
        }
    }
}
