using System;
using System.Collections.Generic;

namespace MyPA.Mail
{
    /// <summary>A folder in the folder list, with its total and, once worked out, how
    /// much of it is unread.</summary>
    public sealed class MailFolderInfo
    {
        public MailFolderInfo(string entryId, string storeId, string name, string path,
                              MailFolderKind kind, int total)
        {
            // Nulls become empty strings and a blank name becomes "(folder)". The path falls back
            // to the name and a negative total to zero.
            EntryId = entryId ?? string.Empty;
            StoreId = storeId ?? string.Empty;
            Name = string.IsNullOrWhiteSpace(name) ? "(folder)" : name;
            Path = string.IsNullOrWhiteSpace(path) ? Name : path;
            Kind = kind;
            Total = Math.Max(0, total);
        }

        public string EntryId { get; }
        public string StoreId { get; }
        public string Name { get; }
        public string Path { get; }
        public MailFolderKind Kind { get; }

        public int Total { get; set; }

        /// <summary>How many of the folder's most recent items are unread, or -1 while it
        /// has not been worked out, or when Outlook will not say.</summary>
        public int Today { get; set; } = -1;

        /// <summary>Composed rather than received, so there is no mail waiting in them; an
        /// unread figure there would mark a half-written message as news.</summary>
        public bool HoldsOwnMail => Kind == MailFolderKind.Sent
                                     || Kind == MailFolderKind.Drafts
                                     || Kind == MailFolderKind.Outbox;
    }

    /// <summary>One message, as data. Everything the mail views and announcements need, so
    /// no caller has to hold an Outlook object. Copy owns strings rather than objects.</summary>
    public sealed class MailRow
    {
        public string EntryId { get; set; } = string.Empty;
        public string StoreId { get; set; } = string.Empty;
        public string FolderEntryId { get; set; } = string.Empty;
        public string ConversationId { get; set; } = string.Empty;

        public string Subject { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string SenderAddress { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
        public string Cc { get; set; } = string.Empty;
        public DateTime When { get; set; }

        public bool IsUnread { get; set; }
        public bool HasAttachments { get; set; }
        public bool IsFlagged { get; set; }
        public bool IsFlagComplete { get; set; }

        public string LinkedTaskKey { get; set; }
        public string LinkedAppointmentKey { get; set; }
        public DateTime? DeferredUntil { get; set; }
        public bool PreviewPending { get; set; }
        public bool IsOwn { get; set; }

        public IReadOnlyList<string> Categories { get; set; } = Array.Empty<string>();

        /// <summary>IPM.Note for mail; IPM.Schedule.Meeting.* for an invitation, which is
        /// drawn differently, with its response buttons rather than a reply box.</summary>
        public string MessageClass { get; set; } = string.Empty;

        /// <summary>First characters of the body, only, never the whole thing - what lets
        /// search match body text as well as subject without passing the messages around.</summary>
        public string Preview { get; set; } = string.Empty;

        /// <summary>Whether a message class belongs in the mail views: notes, meeting
        /// messages, reports and recalls. An empty class is taken as mail.</summary>
        public static bool IsMailClass(string messageClass)
        {
            if (string.IsNullOrEmpty(messageClass))
                return true;

            // Matching uses prefixes, ignoring case, so IPM.Note.SMIME and
            // IPM.Schedule.Meeting.Request qualify. A bare "IPM" matches only exactly.
            return messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase)
                   || messageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase)
                   || messageClass.StartsWith("REPORT.", StringComparison.OrdinalIgnoreCase)
                   || messageClass.StartsWith("IPM.Outlook.Recall", StringComparison.OrdinalIgnoreCase)
                   || messageClass.Equals("IPM", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsMeeting =>
            !string.IsNullOrEmpty(MessageClass)
            && MessageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase);

        /// <summary>The conversation a message belongs to, or the message's own identifier
        /// when it never joined one.</summary>
        public string ThreadKey => !string.IsNullOrEmpty(ConversationId) ? ConversationId : "msg:" + EntryId;

        /// <summary>
        /// This is a shallow copy. The Categories list is shared with the original rather than
        /// duplicated.
        /// </summary>
        public MailRow Copy() => (MailRow)MemberwiseClone();
    }

    /// <summary>One page of an account's mail: its rows, whether more follow, and where
    /// the next page begins.</summary>
    public sealed class MailPage
    {
        public MailPage(IReadOnlyList<MailRow> rows, bool hasMore, DateTime? nextBefore)
        {
            Rows = rows ?? Array.Empty<MailRow>();
            HasMore = hasMore;
            NextBefore = nextBefore;
        }

        public IReadOnlyList<MailRow> Rows { get; }
        public bool HasMore { get; }
        public DateTime? NextBefore { get; }

        /// <summary>
        /// Shared instance, so it must not be mutated. Its Rows is an empty array.
        /// </summary>
        public static readonly MailPage Empty = new MailPage(Array.Empty<MailRow>(), false, null);
    }
}
