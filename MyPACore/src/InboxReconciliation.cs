using System;
using System.Collections.Generic;

namespace MyPA
{
    /// <summary>
    /// What the last inbox sweep settled: the shifts it discovered, and the ones the inbox no
    /// longer backs. Produced once per sweep and handed to the app.
    /// </summary>
    public sealed class InboxReconciliation
    {
        /// <summary>
        /// Null lists become empty ones, so Arrived and Departed are never null and IsEmpty can
        /// count them without checks.
        /// </summary>
        internal InboxReconciliation(IReadOnlyList<string> arrived, IReadOnlyList<string> departed)
        {
            Arrived = arrived ?? Array.Empty<string>();
            Departed = departed ?? Array.Empty<string>();
        }

        /// <summary>Shifts this sweep found in the inbox.</summary>
        public IReadOnlyList<string> Arrived { get; }

        /// <summary>Shifts the inbox no longer backs.</summary>
        public IReadOnlyList<string> Departed { get; }

        /// <summary>
        /// True only when the sweep found nothing new and dropped nothing.
        /// </summary>
        public bool IsEmpty => Arrived.Count == 0 && Departed.Count == 0;
    }
}
