namespace MyPA.Planning
{
    /// <summary>
    /// Somebody's state over a stretch of time. The first five follow the digits of Outlook's
    /// free/busy string.
    /// </summary>
    public enum Availability
    {
        Free = 0,
        Tentative = 1,
        Busy = 2,
        OutOfOffice = 3,
        WorkingElsewhere = 4,
        Unknown = 5,
    }
}
