namespace MyPA.Mail.Reader
{
    /// <summary>What a block of the reader's document is.</summary>
    public enum ReaderBlockKind
    {
        Paragraph,
        Heading,
        ListItem,
        Preformatted,
        TableRow,
        Fact,
        QuotedHeader,
        Rule
    }
}
