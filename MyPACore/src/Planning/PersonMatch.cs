namespace MyPA.Planning
{
    /// <summary>
    /// Which side of a message a person is looked for on: as its sender (the default), among its
    /// recipients, or either.
    /// </summary>
    public enum PersonMatch
    {
        Sender = 0,
        Recipients,
        Either,
    }
}
