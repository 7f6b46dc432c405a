/*
 * Holds one email message split into reader parts: the body, signature, earlier quoted messages
 * and footer as block lists, plus the collected links and a few flags and counts. Every list
 * property is non-null because the constructor swaps null for an empty array, so callers can read
 * Count and iterate without checks.
 */
using System;
using System.Collections.Generic;

namespace MyPA.Mail.Reader
{
    public sealed class ReaderDocument
    {
        /// <summary>
        /// Built entirely from nulls, so all its lists are empty arrays, its counts are zero and
        /// both flags are false, which makes IsEmpty true.
        /// </summary>
        public static readonly ReaderDocument Empty = new ReaderDocument(null, null, null, 0, 0, false);

        // Defaults so ReaderDocument.Empty can stand in for a document whose work threw.
        public ReaderDocument(
            IReadOnlyList<ReaderBlock> body,
            IReadOnlyList<ReaderBlock> signature,
            IReadOnlyList<ReaderBlock> earlier,
            int earlierMessages,
            int imagesRemoved,
            bool truncated,
            IReadOnlyList<ReaderBlock> footer = null,
            IReadOnlyList<ReaderLink> links = null,
            bool sentByProgram = false,
            string unsubscribeLink = null)
        {
            SentByProgram = sentByProgram;
            UnsubscribeLink = unsubscribeLink;
            Body = body ?? Array.Empty<ReaderBlock>();
            Signature = signature ?? Array.Empty<ReaderBlock>();
            Earlier = earlier ?? Array.Empty<ReaderBlock>();
            Footer = footer ?? Array.Empty<ReaderBlock>();
            Links = links ?? Array.Empty<ReaderLink>();
            EarlierMessages = earlierMessages;
            ImagesRemoved = imagesRemoved;
            Truncated = truncated;
        }

        public IReadOnlyList<ReaderBlock> Body { get; }

        public IReadOnlyList<ReaderBlock> Signature { get; }

        public IReadOnlyList<ReaderBlock> Earlier { get; }

        public IReadOnlyList<ReaderBlock> Footer { get; }

        public IReadOnlyList<ReaderLink> Links { get; }

        public bool SentByProgram { get; }

        public string UnsubscribeLink { get; }

        public int EarlierMessages { get; }

        public int ImagesRemoved { get; }

        public bool Truncated { get; }

        /// <summary>
        /// Only the five lists decide emptiness, so a document with ImagesRemoved above zero,
        /// Truncated set or an unsubscribe link, but no blocks or links, still counts as empty.
        /// </summary>
        public bool IsEmpty => Body.Count == 0 && Signature.Count == 0 && Earlier.Count == 0 && Footer.Count == 0 && Links.Count == 0;
    }
}
