using System;

namespace MyPA
{
    /// <summary>One flag carried by a message.</summary>
    public sealed class SweepThreadFlag
    {
        /// <summary>The flagged message's own entry id — one thread's messages can each carry their own.</summary>
        public string EntryId { get; set; }

        /// <summary>
        /// The store holding the flagged message, read alongside EntryId.
        /// </summary>
        public string StoreId { get; set; }

        /// <summary>Outlook's subject for the thing that should be done.</summary>
        public string Subject { get; set; }

        /// <summary>The moment the flagged thing is for.</summary>
        public DateTime? When { get; set; }

        /// <summary>The raw due date.</summary>
        public DateTime? DueDate { get; set; }

        /// <summary>Outlook's "Waiting for reply" — a person, not an item, owes the move.</summary>
        public bool IsWaiting { get; set; }

        /// <summary>
        /// The message was sent by the user rather than received.
        /// </summary>
        public bool InSentItems { get; set; }

        /// <summary>It sits in the swept folder — the tab's own archive folder, which is never a promise.</summary>
        public bool InSweptFolder { get; set; }
    }
}
