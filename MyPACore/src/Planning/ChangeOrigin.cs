namespace MyPA.Planning
{
    /// <summary>
    /// Where a change to the store came from: read back from Outlook, or made here by the planner
    /// and not yet written.
    /// </summary>
    public enum ChangeOrigin
    {
        Outlook = 0,
        Local = 1,
    }
}
