namespace MyPA.Planning
{
    /// <summary>Which mail with a person a search covers.</summary>
    public enum MailDirection
    {
        Both,
        Received,
        Sent
    }
}
