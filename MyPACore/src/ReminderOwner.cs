namespace MyPA
{
    /// <summary>
    /// Who shows a fired reminder: Outlook itself, this add-in's own notice, or nobody.
    /// </summary>
    public enum ReminderOwner
    {
        Outlook,
        MyPA,
        Nobody,

        Us = MyPA
    }
}
