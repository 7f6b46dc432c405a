using System;
using System.Globalization;

namespace MyPA
{
    /// <summary>One message in a triage row's own expansion.</summary>
    internal sealed class SweepRowMessage
    {
        private readonly SweepSuggestionViewModel _row;

        // Identity arrives at construction, not from the suggestion: each message carries its own entry.
        public SweepRowMessage(SweepSuggestionViewModel row, string entryId, string storeId, string sender, DateTime received, string preview, bool isFlagged, bool isUnread)
        {
            _row = row; EntryId = entryId; StoreId = storeId; Sender = sender; Received = received;
            // A null preview becomes empty so bindings never see null; sender and ids are kept as
            // given.
            Preview = preview ?? string.Empty;
            IsFlagged = isFlagged; IsUnread = isUnread;
        }

        /// <summary>The triage row this message belongs to.</summary>
        public SweepSuggestionViewModel Row => _row;

        public string EntryId { get; }
        public string StoreId { get; }
        public string Sender { get; }
        public DateTime Received { get; }
        public string Preview { get; }
        public bool IsFlagged { get; }
        public bool IsUnread { get; }

        /// <summary>
        /// Today's messages show only the time; older ones show weekday, day and month, in the
        /// user's culture.
        /// </summary>
        public string ReceivedText => Received.Date == DateTime.Today
            ? Received.ToString("t", CultureInfo.CurrentCulture)
            : Received.ToString("ddd d MMM", CultureInfo.CurrentCulture);

        /// <summary>Opens this message; it counts as the owner when its entry is the suggestion's own.</summary>
        public void Open() => _row?.OpenMessage(EntryId, StoreId, string.Equals(EntryId, _row.Suggestion?.EntryId, StringComparison.OrdinalIgnoreCase));
    }
}
