using System;
using System.Collections.Generic;

namespace MyPA
{
    /// <summary>
    /// The items this add-in has just written itself, so the change notices Outlook raises for
    /// those writes can be told apart from the user's own edits. An entry is expected before its
    /// write, and every notice for it within the grace window counts as ours.
    /// </summary>
    internal sealed class OwnWriteEchoes
    {
        private static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);

        private readonly Dictionary<string, DateTime> _until =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public void Expect(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return;
            lock (_until) _until[entryId] = DateTime.Now + Grace;
        }

        /// <summary>
        /// True when a write of ours to this item is still within its grace window; an item
        /// without an entry id is never ours. Lapsed entries are dropped when met.
        /// </summary>
        public bool IsOurs(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return false;
            lock (_until)
            {
                DateTime until;
                if (!_until.TryGetValue(entryId, out until)) return false;
                if (until > DateTime.Now) return true;
                _until.Remove(entryId);
                return false;
            }
        }
    }
}
