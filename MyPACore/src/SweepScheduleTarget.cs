namespace MyPA
{
    /// <summary>
    /// When a flagged message is aimed at. The windows label Tomorrow "Next working day" and
    /// ByTomorrow "By next working day", and a task aimed at Friday is one due this week.
    /// </summary>
    public enum SweepScheduleTarget
    {
        /// <summary>No target: the default.</summary>
        Unspecified = 0,
        None = Unspecified,
        Today,
        Tomorrow,
        NextWorkingDay = Tomorrow,
        ByTomorrow,
        ByNextWorkingDay = ByTomorrow,
        ByNextBusinessDay = ByTomorrow,
        ThisWeek,
        Friday = ThisWeek,
        NextWeek,
        ByEndOfNextWeek,
        ThisMonth,
        Custom,
        ByDate,
        Leave,
        TopOfInbox,
        SomedayMaybe
    }
}
