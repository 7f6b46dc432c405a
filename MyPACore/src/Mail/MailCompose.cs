using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using MyPA.Mail.Reader;
using MyPA.Planning;
using Microsoft.Office.Interop.Outlook;

namespace MyPA.Mail
{
    /// <summary>
    /// A copy of a message somewhere that can be written in.
    /// </summary>
    public sealed class MailDraft
    {
        /// <summary>
        /// Together with StoreId, this identifies which item the draft is a copy of.
        /// </summary>
        public string EntryId { get; set; }
        public string StoreId { get; set; }

        /// <summary>True when this is a copy of the message rather than the item itself.</summary>
        public bool Editable { get; set; }

        public string Html { get; set; } = string.Empty;

        /// <summary>What follows the body being written — the earlier message it carries along.</summary>
        public string Rest { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to an empty list rather than null, so callers can loop over it without a check.
        /// </summary>
        public IReadOnlyList<string> To { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> Cc { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> Bcc { get; set; } = Array.Empty<string>();
        public string Subject { get; set; } = string.Empty;
        public IReadOnlyList<MessageAttachment> Files { get; set; } = Array.Empty<MessageAttachment>();

        /// <summary>
        /// True when the original carried a blockquote — an earlier message.
        /// </summary>
        public bool HasQuote { get; set; }

        /// <summary>True for an acceptance or a decline, which have no body to write in.</summary>
        public bool IsMeetingResponse { get; set; }

        /// <summary>When the message is to be sent rather than left in Drafts, if it is to be.</summary>
        public DateTime? SendAt { get; set; }

        /// <summary>True when the message arrived as a BCC — the address is not one of the To addresses or the Cc ones.</summary>
        public bool ReceivedAsBcc { get; set; }

        public MailImportance Importance { get; set; } = MailImportance.Normal;
    }

    /// <summary>
    /// What somebody has changed in a composer, to be copied back into the saved
    /// draft before the message is sent.
    /// </summary>
    public sealed class MailDraftChanges
    {
        /// <summary>The whole body.</summary>
        public string Html { get; set; } = string.Empty;

        public IReadOnlyList<string> To { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> Cc { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> Bcc { get; set; } = Array.Empty<string>();
        public string Subject { get; set; } = string.Empty;
        /// <summary>
        /// Files named here are added to the draft, and those named in RemoveFiles are taken off
        /// it; both default to empty lists.
        /// </summary>
        public IReadOnlyList<string> AddFiles { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> RemoveFiles { get; set; } = Array.Empty<string>();
        public MailImportance Importance { get; set; } = MailImportance.Normal;
        public DateTime? SendAt { get; set; }
    }
}
