namespace MyPA.Mail.Reader
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A message as it is read: its header fields, its body as HTML and as
    /// plain text, its attachments and any meeting it carries.
    /// </summary>
    public sealed class MessageContent
    {
        /// <summary>
        /// EntryId and StoreId together identify the item in the Outlook store it came from.
        /// </summary>
        public string EntryId { get; set; }
        public string StoreId { get; set; }
        public string Subject { get; set; }
        public string SenderName { get; set; }
        public string SenderAddress { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public DateTime SentAt { get; set; }

        /// <summary>The message body as HTML, when there is one.</summary>
        public string Html { get; set; }

        /// <summary>The message body as plain text.</summary>
        public string Text { get; set; }

        /// <summary>The files the message carries.</summary>
        public IReadOnlyList<MessageAttachment> Attachments { get; set; } = Array.Empty<MessageAttachment>();

        /// <summary>Set when the message concerns a meeting.</summary>
        public MeetingDetails Meeting { get; set; }
    }
}
