namespace MyPA.Mail
{
    /// <summary>What sort of file an attachment is, by its extension.</summary>
    public enum MailFileKind
    {
        Other,
        Document,
        Spreadsheet,
        Presentation,
        Pdf,
        Image
    }
}
