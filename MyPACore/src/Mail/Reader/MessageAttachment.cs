/*
 * Holds one attachment's position, name and size. It cleans the name and size when the object is
 * built and formats them for display.
 */
namespace MyPA.Mail.Reader
{
    using System;

    /// <summary>A file that a message carries.</summary>
    public sealed class MessageAttachment
    {
        public MessageAttachment(int position, string name, long size)
        {
            this.Position = position;
            // A blank or null name becomes "Attachment", and any other name is trimmed.
            this.Name = string.IsNullOrWhiteSpace(name) ? "Attachment" : name.Trim();
            // A negative size is stored as 0.
            this.Size = Math.Max(0L, size);
        }

        public int Position { get; }
        public string Name { get; }
        public long Size { get; }

        /// <summary>The size as a short text in bytes, KB or MB.</summary>
        public string SizeText
        {
            get
            {
                if (this.Size <= 0L) { return string.Empty; }
                if (this.Size < 1024L) { return this.Size + " bytes"; }
                if (this.Size < 1024L * 1024L)
                {
                    // Kilobytes are rounded and kept at least 1; for example, 1500 bytes gives 1
                    // KB.
                    return Math.Max(1L, (long)Math.Round(this.Size / 1024.0)) + " KB";
                }
                // Megabytes keep at most one decimal in the current culture, so 1572864 bytes
                // gives "1.5 MB".
                return (this.Size / (1024.0 * 1024.0)).ToString("0.#") + " MB";
            }
        }

        /// <summary>The lower-cased extension with its dot, or empty.</summary>
        public string Extension
        {
            get
            {
                var at = this.Name.LastIndexOf('.');
                // A dot at the start, as in ".profile", or at the end gives empty. "Report.PDF"
                // gives ".pdf".
                return at <= 0 || at >= this.Name.Length - 1 ? string.Empty : this.Name.Substring(at).ToLowerInvariant();
            }
        }
    }
}
