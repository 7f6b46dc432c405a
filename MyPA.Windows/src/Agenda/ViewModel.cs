namespace MyPA.Agenda
{
    /// <summary>
    /// What to recompute on a day-plan refresh.
    /// </summary>
    internal enum AgendaRefreshScope
    {
        /// <summary>
        /// Everything.
        /// </summary>
        Everything,

        /// <summary>
        /// The plan only.
        /// </summary>
        PlanOnly,
    }

    /// <summary>
    /// Which weighting a day refresh should use.
    /// </summary>
    internal enum AgendaWeighting
    {
        Day,
        Board,
        Triage,
        Timesheet,
        Contacts,
        Mail,
    }
}
