using System;
using System.Globalization;
using System.Text;

namespace MyPA.Mail
{
    /// <summary>The CF_HTML clipboard envelope, written and read out of a string.</summary>
    /// <remarks>
    /// CF_HTML wraps a fragment in a byte-offset header and fragment markers. This is the string half
    /// of that contract: what to offer and what to read back, testable in a project with nothing to draw.
    /// </remarks>
    public static class ClipboardHtml
    {
        private const string StartMarker = "<!--StartFragment-->";
        private const string EndMarker = "<!--EndFragment-->";

        private const string HeaderFormat =
            "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";

        /// <summary>The enveloped clipboard string for a fragment, with every offset measured in bytes.</summary>
        /// <remarks>UTF-8 bytes, not characters: the offsets count bytes and the surrounding text is ASCII.</remarks>
        public static string Wrap(string fragment)
        {
            const string htmlHead = "<html><body>" + StartMarker;
            const string htmlTail = EndMarker + "</body></html>";

            // The header is measured with zeros because D10 pads every offset to ten digits, so
            // its length does not change once the real values are written in.
            int headerBytes = Encoding.UTF8.GetByteCount(
                string.Format(CultureInfo.InvariantCulture, HeaderFormat, 0, 0, 0, 0));

            int startHtml = headerBytes;
            // The offsets count UTF-8 bytes, so a fragment with non-ASCII text moves EndFragment
            // and EndHTML by more than its character count.
            int startFragment = startHtml + Encoding.UTF8.GetByteCount(htmlHead);
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment ?? string.Empty);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(htmlTail);

            return string.Format(CultureInfo.InvariantCulture, HeaderFormat, startHtml, endHtml, startFragment, endFragment)
                 + htmlHead + (fragment ?? string.Empty) + htmlTail;
        }

        /// <summary>The fragment out of a clipboard string, or null when the string holds no HTML.</summary>
        public static string Fragment(string clipboard)
        {
            if (string.IsNullOrEmpty(clipboard))
                return null;

            // The markers are searched without regard to case, since other programs that write to
            // the clipboard may not keep the case used here.
            int start = clipboard.IndexOf(StartMarker, StringComparison.OrdinalIgnoreCase);
            int end = clipboard.IndexOf(EndMarker, StringComparison.OrdinalIgnoreCase);
            if (start >= 0 && end > start)
                return clipboard.Substring(start + StartMarker.Length, end - start - StartMarker.Length);

            // A header without markers still carries the HTML somewhere after it.
            int first = clipboard.IndexOf('<');
            // Without both markers in order, everything from the first "<" is returned, header
            // offsets ignored; no "<" at all means no HTML.
            return first < 0 ? null : clipboard.Substring(first);
        }
    }
}
