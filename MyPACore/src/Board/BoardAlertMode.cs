namespace MyPA.Board
{
    /// <summary>Which cards the board's alert filter lets through; see <see cref="BoardTaskFilter"/>.</summary>
    public enum BoardAlertMode
    {
        All = 0,
        RedOnly,
        AmberOnly,
        AlertsOnly,
        HighPriorityOrDueToday,
        EmailsOlderThan7Days,
        EmailsOlderThan14Days,
    }
}
