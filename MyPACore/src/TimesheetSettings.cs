// Settings for building a timesheet.

using System;
using MyPACore.Properties;

namespace MyPA
{
    /// <summary>
    /// The values are stored exactly as passed; nothing here checks their ranges or that the start
    /// comes before the end.
    /// </summary>
    public sealed class TimesheetSettings
    {
        public TimesheetMultiCategoryPolicy MultiCategoryPolicy { get; }
        public bool IncludeBuffer { get; }
        public int BufferBeforeMinutes { get; }
        public int BufferAfterMinutes { get; }
        public TimeSpan WorkdayStart { get; }
        public TimeSpan WorkdayEnd { get; }

        public TimesheetSettings(TimesheetMultiCategoryPolicy multiCategoryPolicy, bool includeBuffer,
                                 int bufferBeforeMinutes, int bufferAfterMinutes,
                                 TimeSpan workdayStart, TimeSpan workdayEnd)
        {
            MultiCategoryPolicy = multiCategoryPolicy;
            IncludeBuffer = includeBuffer;
            BufferBeforeMinutes = bufferBeforeMinutes;
            BufferAfterMinutes = bufferAfterMinutes;
            WorkdayStart = workdayStart;
            WorkdayEnd = workdayEnd;
        }

        public static TimesheetSettings FromSettings(Settings settings)
        {
            // A null argument falls back to Settings.Default.
            settings = settings ?? Settings.Default;
            return new TimesheetSettings(
                (TimesheetMultiCategoryPolicy)settings.TimesheetMultiCategoryPolicy,
                settings.TimesheetIncludeBuffer,
                settings.TimesheetBufferBeforeMinutes,
                settings.TimesheetBufferAfterMinutes,
                settings.TimesheetWorkdayStart,
                settings.TimesheetWorkdayEnd);
        }
    }
}
