/*
 * Carries an immutable record of a count, entry id, headline and detail text, all set once by the
 * constructor.
 */
using System.Windows;
using Microsoft.Office.Interop.Outlook;

namespace MyPA {
    internal sealed class TriageDisruption {
        /// <summary>
        /// Arguments are stored as given, with no checks, so nulls and negative counts pass
        /// through.
        /// </summary>
        public TriageDisruption(int count, string entryId, string headline, string detail) { Count = count; EntryId = entryId; Headline = headline; Detail = detail; }
        public int Count { get; }
        public string EntryId { get; }
        public string Headline { get; }
        public string Detail { get; }
    }
}
