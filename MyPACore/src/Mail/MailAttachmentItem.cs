using MyPA.Mail.Reader;

namespace MyPA.Mail
{
    /// <summary>
    /// One attachment, carrying the message it came off.
    /// </summary>
    public sealed class MailAttachmentItem
    {
        public MailAttachmentItem(MailRow message, MessageAttachment file)
        {
            // Both are required, so Kind and the owning message can always be read without null
            // checks.
            Message = message ?? throw new System.ArgumentNullException(nameof(message));
            File = file ?? throw new System.ArgumentNullException(nameof(file));
        }

        public MailRow Message { get; }
        public MessageAttachment File { get; }

        public MailFileKind Kind => MailFileKinds.Of(File.Extension);
    }

    /// <summary>
    /// What kind of file an extension names – one kind per job, not per extension.
    /// </summary>
    public static class MailFileKinds
    {
        /// <summary>
        /// Extension needs its leading dot; "pdf" without it falls to Other, as do null and unknown
        /// extensions. Case is ignored.
        /// </summary>
        public static MailFileKind Of(string extension) => (extension ?? string.Empty).ToLowerInvariant() switch
        {
            ".doc" or ".docx" or ".rtf" or ".txt" or ".odt" or ".md" => MailFileKind.Document,
            ".xls" or ".xlsx" or ".xlsm" or ".csv" or ".ods" => MailFileKind.Spreadsheet,
            ".ppt" or ".pptx" or ".odp" => MailFileKind.Presentation,
            ".pdf" => MailFileKind.Pdf,
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tif" or ".tiff" or ".heic" or ".webp" => MailFileKind.Image,
            _ => MailFileKind.Other,
        };
    }
}
