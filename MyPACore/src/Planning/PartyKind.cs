namespace MyPA.Planning
{
    /// <summary>Whether a party to a meeting is a person or a room.</summary>
    public enum PartyKind
    {
        Person = 0,
        Room,
    }
}
