using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA.Planning
{
    /// <summary>
    /// Why a mail was filed.
    /// </summary>
    public enum MailFilingKind
    {
        Marked,
        Read,
    }

    /// <summary>One filed mail, described for a summary.</summary>
    public sealed class MailFiling
    {
        public MailFiling(MailFilingKind kind, string folderPath)
        {
            Kind = kind;
            FolderPath = folderPath;
        }

        public MailFilingKind Kind { get; }

        /// <summary>The destination folder, as a readable path.</summary>
        public string FolderPath { get; }
    }

    /// <summary>
    /// Collects, per thread and while a capture is open, the mail that has been filed.
    /// </summary>
    public static class MailFilingLog
    {
        /// <summary>
        /// ThreadStatic keeps each thread's capture apart; filing on another thread is never
        /// recorded in this one.
        /// </summary>
        [ThreadStatic] private static List<MailFiling> _capture;

        /// <summary>
        /// Starts collecting. The returned list is the same one filing fills as it goes.
        /// Nested captures share the outermost list; ending an inner scope leaves the
        /// outer one collecting.
        /// </summary>
        public static IDisposable Capture(out IReadOnlyList<MailFiling> filed)
        {
            // An inner capture hands back the outer list and a scope that owns nothing, so
            // disposing it leaves the outer capture open.
            if (_capture != null)
            {
                filed = _capture;
                return new Scope(null);
            }
            var own = new List<MailFiling>();
            _capture = own;
            filed = own;
            return new Scope(own);
        }

        /// <summary>Records a filing when a capture is open.</summary>
        internal static void Record(MailFilingKind kind, MAPIFolder destination)
        {
            var own = _capture;
            // Outside a capture a filing is dropped silently.
            if (own == null) return;
            own.Add(new MailFiling(kind, DisplayPath(destination)));
        }

        /// <summary>
        /// The folder as "Archive › 2026" rather than the plain path Outlook hands back,
        /// without the account; the folder's name when there is no path.
        /// </summary>
        internal static string DisplayPath(Outlook.MAPIFolder folder)
        {
            string path = null;
            // COM calls on the folder may throw; a failure falls back to the name and then to
            // empty.
            try { path = folder?.FolderPath; } catch { }
            if (string.IsNullOrWhiteSpace(path))
            {
                try { return folder?.Name ?? string.Empty; } catch { return string.Empty; }
            }
            // FolderPath is "\\account\…" — the account is the first segment.
            var parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // A path with a single segment keeps it, so "\\\\Inbox" is shown as "Inbox" rather
            // than as nothing; "\\\\me@x\\Archive\\2026" becomes "Archive › 2026".
            return string.Join(" › ", parts.Length <= 1 ? parts : parts.Skip(1));
        }

        private sealed class Scope : IDisposable
        {
            private readonly List<MailFiling> _owned;
            public Scope(List<MailFiling> owned) { _owned = owned; }
            public void Dispose()
            {
                // Clears only when this scope's list is still the current one, so a late or
                // repeated Dispose cannot end a newer capture.
                if (_owned != null && ReferenceEquals(_capture, _owned)) _capture = null;
            }
        }
    }
}
