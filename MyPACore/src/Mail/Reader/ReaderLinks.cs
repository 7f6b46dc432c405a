/*
 * Turns link targets into short display labels. Destination strips redirect wrappers by calling
 * Unwrap repeatedly, Site reduces that result to a mail address, a host or a shortened string, and
 * Label uses Site to replace link text that is itself a bare address. Unwrap reads the wrapped
 * target through QueryValue and accepts it only if it is an http or https address.
 */
using System;

namespace MyPA.Mail.Reader
{
    public static class ReaderLinks
    {
        public static string Destination(string link)
        {
            // Null and empty input are returned as they are, so callers get back exactly what they
            // passed.
            if (string.IsNullOrEmpty(link))
                return link;

            // This makes at most three passes, so a link wrapped inside another wrapper is
            // unwrapped one layer at a time. For example, a wrapper whose target is itself a /url
            // redirect takes two passes. The loop stops as soon as Unwrap returns null.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                string unwrapped = Unwrap(link);
                if (unwrapped == null)
                    break;

                link = unwrapped;
            }

            return link;
        }

        public static bool IsWrapped(string link)
        {
            // This is true when at least one wrapper layer can be removed from the link.
            return !string.IsNullOrEmpty(link) && Unwrap(link) != null;
        }

        public static string Site(string link)
        {
            string destination = Destination(link);
            if (string.IsNullOrEmpty(destination))
                return string.Empty;

            // For mailto links the seven-character scheme prefix is cut and everything from the
            // first '?' on is dropped, so header fields such as a subject are never shown.
            if (destination.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                string address = destination.Substring(7);
                int queryIndex = address.IndexOf('?');
                return queryIndex < 0 ? address : address.Substring(0, queryIndex);
            }

            // Relative or host-less strings are shown as they are, up to 40 characters. A
            // 55-character string becomes its first 40 characters plus an ellipsis.
            if (!Uri.TryCreate(destination, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                return destination.Length <= 40 ? destination : destination.Substring(0, 40) + "…";
            }

            string host = uri.Host;
            return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host;
        }

        public static bool LooksLikeAddress(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            string trimmed = text.Trim();
            // Only the space character is tested here. Text shorter than five characters after
            // trimming is never treated as an address.
            if (trimmed.Length < 5 || trimmed.IndexOf(' ') >= 0)
                return false;

            return trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The text comes back unchanged unless it looks like an address and the link yields a
        /// non-empty site. Otherwise it becomes the site plus an arrow, keeping one space where the
        /// original text began or ended with whitespace.
        /// </summary>
        public static string Label(string text, string link)
        {
            if (link == null || !LooksLikeAddress(text))
                return text;

            string site = Site(link);
            if (string.IsNullOrEmpty(site))
                return text;

            string leading = text.Length > 0 && char.IsWhiteSpace(text[0]) ? " " : string.Empty;
            // The length check stops a one-character text from gaining a trailing space from the
            // same character that already set the leading one.
            string trailing = text.Length > 1 && char.IsWhiteSpace(text[text.Length - 1]) ? " " : string.Empty;
            // The arrow is chosen from the raw link, not from the unwrapped destination, and is
            // left out for mailto links.
            string arrow = link.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? string.Empty : " ↗";
            return leading + site + arrow + trailing;
        }

        private static string Unwrap(string link)
        {
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
                return null;

            // Only http and https links are examined. Any other scheme returns null, which ends
            // the loop in Destination.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return null;

            string host = uri.Host;
            string target = null;
            if (host.EndsWith(".safelinks.protection.outlook.com", StringComparison.OrdinalIgnoreCase))
            {
                target = QueryValue(uri.Query, "url");
            }
            else if (host.Equals("www.google.com", StringComparison.OrdinalIgnoreCase) || host.Equals("google.com", StringComparison.OrdinalIgnoreCase))
            {
                if (uri.AbsolutePath == "/url")
                {
                    // The q parameter is preferred, and url is read only when q is absent.
                    target = QueryValue(uri.Query, "q") ?? QueryValue(uri.Query, "url");
                }
            }

            if (string.IsNullOrEmpty(target))
                return null;

            // A target that is not itself http or https is rejected, so the wrapped link stays as
            // the destination.
            if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null;

            return target;
        }

        private static string QueryValue(string query, string key)
        {
            if (string.IsNullOrEmpty(query))
                return null;

            // Pairs are split on '&' and keys are compared ignoring case. The first matching key
            // wins, and a pair with no '=' or an empty key is skipped. The value is
            // percent-decoded, and a decode failure returns null instead of trying later pairs.
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                int separatorIndex = pair.IndexOf('=');
                if (separatorIndex > 0 && pair.Substring(0, separatorIndex).Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        return Uri.UnescapeDataString(pair.Substring(separatorIndex + 1));
                    }
                    catch (UriFormatException)
                    {
                        return null;
                    }
                }
            }

            return null;
        }
    }
}
