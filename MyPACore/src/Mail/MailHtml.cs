/*
 * Turns a fetched message body into one complete HTML page for the reading pane. Prepare takes the
 * HTML part when it has non-blank content, and otherwise escapes the text part and links its URLs.
 * PrepareHtml strips scripts, refresh tags, event handlers and tags that carry script URLs, then
 * swaps cid: references for data URIs, which a caller builds with DataUri from the ids that
 * ContentIds lists. HasRemoteImages only reports remote images and backgrounds; nothing here loads
 * or removes them.
 */
namespace MyPA.Mail
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;

    using MyPA.Mail.Reader;

    /// <summary>
    /// One message, fetched but not yet laid out.
    ///
    /// <see cref="MessageContent"/> has the body as plain text and as HTML;
    /// Bcc is on the envelope.  Html may be empty on a message with only its
    /// text part, which lays out as text rather than showing nothing.
    /// </summary>
    public sealed class MailBody
    {
        /// <summary>
        /// Only content is required; a null bcc or html becomes an empty string, so readers never
        /// see null.
        /// </summary>
        public MailBody(MessageContent content, string bcc, string html, bool hasRemoteImages)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            Bcc = bcc ?? string.Empty;
            Html = html ?? string.Empty;
            HasRemoteImages = hasRemoteImages;
        }

        public MessageContent Content { get; }

        public string Bcc { get; }

        public string Html { get; }

        public bool HasRemoteImages { get; }
    }

    /// <summary>
    /// Makes a message body safe and self-contained before it is laid out.
    ///
    /// Outlook bodies carry their images as cid: references to MIME parts,
    /// which do not resolve in a rendered page.  Inline images are substituted
    /// as data URIs; remote ones stay remote and their presence is reported,
    /// so the pane can offer to load them instead of silently loading beacons.
    /// </summary>
    public static class MailHtml
    {
        // Scripts go whole, and <meta refresh> is a navigation the pane never
        // made.
        private static readonly Regex Scripts = new Regex(@"<script\b[^>]*>.*?</script\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Refresh = new Regex(@"<meta\b[^>]*http-equiv\s*=\s*[""']?refresh[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Tags keep no event handlers, and a tag that points at a script URL
        // goes whole, as does any script tag left unpaired.
        private static readonly Regex Tag = new Regex(@"<[a-z/](?>""[^""]*""|'[^']*'|[^>])*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ScriptTag = new Regex(@"^</?script\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The lookbehind wants whitespace, '/' or a quote before "on", so &lt;img src=x
        /// onerror=f()&gt; loses onerror=f(), while an attribute such as data-onload, preceded by
        /// '-', is kept.
        /// </summary>
        private static readonly Regex Handler = new Regex(@"(?<=[\s/""'])on[a-z]+\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex NumericRef = new Regex(@"&#(x[0-9a-f]+|[0-9]+);?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex UrlGap = new Regex(@"\s|&tab;|&newline;|\x00", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ScriptUrl = new Regex(@"(?:java|vb)script(?::|&colon;)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Cid = new Regex(@"cid:([^""'\s>)]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // What a remote resource means in rendered mail: an image, a tracking
        // pixel, a background.
        private static readonly Regex RemoteImage = new Regex(@"(<img\b[^>]*\bsrc\s*=\s*[""']?\s*https?:)|(background(-image)?\s*[:=]\s*[""']?\s*(url\()?\s*[""']?https?:)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Bare URLs in plain text.
        private static readonly Regex Link = new Regex(@"(https?://[^\s<>""']+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A message's displayed body as a page: its HTML when it has any,
        /// otherwise its text.
        /// </summary>
        public static string Prepare(MessageContent content, IReadOnlyDictionary<string, string> inlineImages)
        {
            if (content == null) return Page(string.Empty);
            // A body whose HTML part is blank or only whitespace falls back to its text part
            // instead of giving an empty page; null content gives an empty page.
            if (!string.IsNullOrWhiteSpace(content.Html)) return PrepareHtml(content.Html, inlineImages);
            return FromText(content.Text);
        }

        public static string PrepareHtml(string html, IReadOnlyDictionary<string, string> inlineImages)
        {
            string safe = html ?? string.Empty;
            string before;
            // Passes repeat until nothing changes, because removing one piece can join its
            // neighbours into a new one: "<scr<script>x</script>ipt>" loses its inner script on
            // the first pass and leaves "<script>", which the tag pass drops on the next. Each
            // pass only removes text, so the loop ends.
            do
            {
                before = safe;
                safe = Scripts.Replace(safe, string.Empty);
                // Tag's atomic group lets a quoted attribute value contain '>' without ending the
                // tag, so <a title="a>b" href=x> is handled as one tag; a '<' not followed by a
                // letter or '/' is left as text.
                safe = Tag.Replace(safe, SafeTag);
                safe = Refresh.Replace(safe, string.Empty);
            }
            while (safe != before);

            if (inlineImages != null && inlineImages.Count > 0)
            {
                // This runs after the cleaning passes, so the inserted data URIs are never
                // scanned. An id missing from inlineImages keeps its cid: text, and the lookup
                // uses the dictionary's own comparer.
                safe = Cid.Replace(safe, m =>
                {
                    string name = m.Groups[1].Value;
                    string uri;
                    return inlineImages.TryGetValue(name, out uri) ? uri : m.Value;
                });
            }

            // Markup that already has an html element is returned as it stands; a fragment is
            // wrapped in the standard page.
            return safe.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0 ? safe : Page(safe);
        }

        /// <summary>
        /// A body held as plain text, as a page: escaped and with its links
        /// made links.
        /// </summary>
        public static string FromText(string text)
        {
            // Encoding comes before linking, so the only markup in the result is the anchors added
            // here.
            string escaped = WebUtility.HtmlEncode(text ?? string.Empty);
            escaped = Link.Replace(escaped, m => "<a href=\"" + m.Value + "\">" + m.Value + "</a>");
            return Page("<div style=\"white-space:pre-wrap;font:14px 'Segoe UI',sans-serif;color:#1F1F1F\">" + escaped + "</div>");
        }

        public static bool HasRemoteImages(string html)
        {
            return !string.IsNullOrEmpty(html) && RemoteImage.IsMatch(html);
        }

        public static IReadOnlyList<string> ContentIds(string html)
        {
            if (string.IsNullOrEmpty(html)) return Array.Empty<string>();
            // Distinct ignores case, so "cid:Logo" and "cid:logo" yield one id, in the spelling
            // met first.
            return Cid.Matches(html).Cast<Match>().Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// An attachment's bytes as a data URI, for substituting the cid: that
        /// its part was referenced by.
        /// </summary>
        public static string DataUri(string fileName, byte[] bytes)
        {
            // Null bytes give an empty payload, for example "data:image/png;base64," for
            // "logo.png".
            return "data:" + MimeType(fileName) + ";base64," + Convert.ToBase64String(bytes ?? Array.Empty<byte>());
        }

        private static string MimeType(string fileName)
        {
            switch ((Path.GetExtension(fileName ?? string.Empty) ?? string.Empty).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".svg": return "image/svg+xml";
                case ".webp": return "image/webp";
                // A missing or unrecognized extension, such as ".jpg", ".jpeg" or none at all, is
                // labelled image/jpeg.
                default: return "image/jpeg";
            }
        }

        private static string SafeTag(Match m)
        {
            // Any opening or closing script tag that the paired pattern did not remove is dropped
            // whole.
            if (ScriptTag.IsMatch(m.Value)) return string.Empty;
            // The tag is tested through a normalized copy: numeric references to codes 1 to 127
            // become their characters, named references are decoded, and whitespace, tab and
            // newline references and NUL are removed. So href="java&#x09;script:x()" normalizes to
            // "javascript:x()", and the whole tag goes.
            string text = NumericRef.Replace(m.Value, e =>
            {
                string n = e.Groups[1].Value;
                int code;
                bool ok = n[0] == 'x' || n[0] == 'X'
                    ? int.TryParse(n.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                    : int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out code);
                return ok && code > 0 && code < 128 ? ((char)code).ToString() : e.Value;
            });
            text = UrlGap.Replace(WebUtility.HtmlDecode(text), string.Empty);
            if (ScriptUrl.IsMatch(text)) return string.Empty;
            // A tag that passes keeps its original text with only its event handlers cut out; the
            // normalized copy is used for the test alone.
            return Handler.Replace(m.Value, string.Empty);
        }

        private static string Page(string body)
        {
            System.Text.StringBuilder html = new System.Text.StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
            html.Append("<style>body{margin:12px 14px;font:14.5px Calibri,'Segoe UI',sans-serif;color:#1F1F1F;word-wrap:break-word}</style>");
            html.Append("</head><body>").Append(body).Append("</body></html>");
            return html.ToString();
        }
    }
}
