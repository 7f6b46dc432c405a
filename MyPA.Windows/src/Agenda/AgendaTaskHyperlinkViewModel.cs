/*
 * Holds a link as a raw string, a Uri and display text, all stored exactly as passed to the
 * constructor with no checks.
 */
using System;

namespace MyPA.Agenda
{
    internal sealed class AgendaTaskHyperlinkViewModel
    {
        public AgendaTaskHyperlinkViewModel(string url, Uri uri, string displayText)
        {
            Url = url;
            Uri = uri;
            DisplayText = displayText;
        }

        public string Url { get; }
        public Uri Uri { get; }
        public string DisplayText { get; }
    }
}
