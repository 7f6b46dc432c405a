using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace MyPA.Mail
{
    /// <summary>The HTML the QUICK COMPOSE box edits, and the boundary where it's reconciled.</summary>
    public static class MailComposeHtml
    {
        /// <summary>The id of the element marking the compose region in the item.</summary>
        public const string ComposeId = "mypa-compose";

        /// <summary>The default font declarations.</summary>
        public const string DefaultFont = "font-family:Aptos,Calibri,Arial,sans-serif;font-size:11pt;color:#000000";
        /// <summary>The longest picture source that is kept.</summary>
        public const int MaxPictureChars = 20971520;

        /// <summary>The prefix of the content ids minted for pictures.</summary>
        public const string PictureIdPrefix = "mypa-";

        private static readonly HashSet<string> Kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "p", "br", "ul", "ol", "li", "strong", "em", "u", "a", "table", "tr", "td", "th"
        };

        private static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["b"] = "strong", ["i"] = "em", ["div"] = "p",
            ["h1"] = "p", ["h2"] = "p", ["h3"] = "p", ["h4"] = "p", ["h5"] = "p", ["h6"] = "p",
            ["blockquote"] = "p", ["pre"] = "p"
        };

        private static readonly HashSet<string> BlockNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "ul", "ol", "li", "table", "blockquote", "h1", "h2", "h3", "h4", "h5", "h6", "pre"
        };

        private static readonly HashSet<string> DroppedWithContent = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "script", "style", "iframe", "object", "embed", "head", "title", "meta", "link", "template",
            "svg", "math", "form", "input", "button", "select", "textarea"
        };

        private static readonly Regex DataPicture = new Regex(
            @"^data:image/(png|jpeg|jpg|gif|bmp|webp);base64,([A-Za-z0-9+/=\s]+)$", RegexOptions.IgnoreCase);

        private static readonly Regex CidPicture = new Regex(
            "^cid:[A-Za-z0-9._@%+-]{1,200}$", RegexOptions.IgnoreCase);

        /// <summary>Reduces any HTML to the few elements the editor keeps, with loose text
        /// wrapped into paragraphs.</summary>
        public static string Clean(string html)
        {
            var doc = new HtmlDocument { OptionFixNestedTags = true };
            doc.LoadHtml(html ?? string.Empty);
            var output = new StringBuilder();
            foreach (var node in doc.DocumentNode.ChildNodes)
                Write(node, output);
            return WrapLoose(output.ToString());
        }

        /// <summary>Writes one node in its cleaned form.</summary>
        private static void Write(HtmlNode node, StringBuilder output)
        {
            if (node.NodeType == HtmlNodeType.Comment) return;
            if (node.NodeType == HtmlNodeType.Text)
            {
                // Decoding before encoding turns every entity into its plain character first, so
                // "&amp;amp;" is not escaped twice and each character ends up with exactly one
                // escaped form.
                output.Append(WebUtility.HtmlEncode(WebUtility.HtmlDecode(node.InnerText)));
                return;
            }

            var name = node.Name;
            // These elements are dropped together with everything inside them, so no script, style
            // or form text leaks out as loose words.
            if (DroppedWithContent.Contains(name)) return;
            if (Renamed.TryGetValue(name, out var renamed))
                // A block holding other blocks would nest paragraphs; it is unwrapped instead.
                name = renamed == "p" && node.Descendants().Any(d => BlockNames.Contains(d.Name)) ? node.Name : renamed;

            if (name == "span" || name == "font")
            {
                var color = ColorOf(StyleValue(node, "color") ?? (name == "font" ? node.GetAttributeValue("color", null) : null));
                var background = ColorOf(StyleValue(node, "background-color") ?? StyleValue(node, "background"));
                // Black text and a white background are the defaults, so they are dropped. A span
                // that carries only those is unwrapped further down, like any other element that
                // isn't kept.
                if (color == "#000000") color = null;
                if (background == "#ffffff") background = null;
                if (color != null || background != null)
                {
                    // The color span opens first and closes last, so the two spans always nest
                    // properly around the children.
                    if (color != null) output.Append("<span style=\"color:").Append(color).Append("\">");
                    if (background != null) output.Append("<span style=\"background-color:").Append(background).Append("\">");
                    foreach (var child in node.ChildNodes) Write(child, output);
                    if (background != null) output.Append("</span>");
                    if (color != null) output.Append("</span>");
                    return;
                }
            }

            if (name == "img")
            {
                WriteImage(node, output);
                return;
            }

            // Elements that aren't kept (div-less wrappers, font, unknown tags) are unwrapped:
            // their children are written and the tag itself is lost.
            if (!Kept.Contains(name))
            {
                foreach (var child in node.ChildNodes) Write(child, output);
                return;
            }

            if (name == "br")
            {
                output.Append("<br>");
                return;
            }

            if (name == "table" || name == "tr")
            {
                output.Append('<').Append(name).Append('>');
                // Only rows go into a table and only cells into a row. Text or other elements
                // placed directly between them are dropped.
                var children = name == "table" ? RowsOf(node) : node.ChildNodes.Where(c => c.Name == "td" || c.Name == "th");
                foreach (var child in children) Write(child, output);
                output.Append("</").Append(name).Append('>');
                return;
            }

            if (name == "td" || name == "th")
            {
                output.Append('<').Append(name);
                // Only spans from 2 to 50 are written, because 1 is the default and anything else
                // is discarded.
                foreach (var span in new[] { "colspan", "rowspan" })
                    if (int.TryParse(node.GetAttributeValue(span, null), out var count) && count > 1 && count <= 50)
                        output.Append(' ').Append(span).Append("=\"").Append(count).Append('"');
                var cell = new StringBuilder();
                foreach (var child in node.ChildNodes) Write(child, cell);
                // A cell's loose content is wrapped like the top level, and a cell with no content
                // still gets an empty paragraph so it keeps its height.
                var content = WrapLoose(cell.ToString());
                output.Append('>').Append(content.Length == 0 ? "<p></p>" : content).Append("</").Append(name).Append('>');
                return;
            }

            if (name == "a")
            {
                var href = SafeHref(node.GetAttributeValue("href", null));
                if (href == null)
                {
                    foreach (var child in node.ChildNodes) Write(child, output);
                    return;
                }
                var id = node.GetAttributeValue("id", null);
                output.Append("<a ");
                // The mention id is kept only on mailto links, so MentionedAddresses and ToEmail
                // see mentions only where an address exists.
                if (IsMentionId(id) && href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                    output.Append("id=\"").Append(id).Append("\" ");
                output.Append("href=\"").Append(WebUtility.HtmlEncode(href)).Append("\">");
            }
            else
            {
                // Only paragraphs keep an alignment. A renamed heading or div keeps its alignment
                // too, because AlignOf reads the original node.
                var align = name == "p" ? AlignOf(node) : null;
                if (align != null) output.Append("<p style=\"text-align:").Append(align).Append("\">");
                else output.Append('<').Append(name).Append('>');
            }
            foreach (var child in node.ChildNodes) Write(child, output);
            output.Append("</").Append(name).Append('>');
        }

        /// <summary>Writes a picture with its size and alt text, or nothing when its source isn't kept.</summary>
        private static void WriteImage(HtmlNode node, StringBuilder output)
        {
            var src = PictureSource(node.GetAttributeValue("src", null));
            if (src == null) return;
            output.Append("<img src=\"").Append(src).Append('"');
            foreach (var size in new[] { "width", "height" })
                if (int.TryParse(node.GetAttributeValue(size, null), out var pixels) && pixels > 0 && pixels <= 4000)
                    output.Append(' ').Append(size).Append("=\"").Append(pixels).Append('"');
            var alt = WebUtility.HtmlDecode(node.GetAttributeValue("alt", null) ?? string.Empty).Trim();
            if (alt.Length > 0)
                output.Append(" alt=\"").Append(WebUtility.HtmlEncode(alt)).Append('"');
            output.Append('>');
        }

        /// <summary>A picture source in its normalized form: a base64 image data URL or a cid
        /// reference; null for anything else.</summary>
        internal static string PictureSource(string src)
        {
            // The length limit is checked before trimming, so surrounding whitespace counts toward
            // MaxPictureChars.
            if (string.IsNullOrWhiteSpace(src) || src.Length > MaxPictureChars) return null;
            src = src.Trim();
            var match = DataPicture.Match(src);
            if (match.Success)
                return "data:image/" + match.Groups[1].Value.ToLowerInvariant() + ";base64,"
                    + Regex.Replace(match.Groups[2].Value, @"\s+", string.Empty);
            // A cid reference is returned as it stands. Anything else, including http sources,
            // yields null and the picture is dropped.
            return CidPicture.IsMatch(src) ? src : null;
        }

        /// <summary>Replaces embedded data pictures with cid references and returns the pictures
        /// to attach; a picture whose data won't decode is removed.</summary>
        public static string ToContentIds(string cleanHtml, out IReadOnlyList<MailInlinePicture> pictures)
        {
            // Keying by content id case-insensitively means repeated pictures with the same id are
            // attached only once.
            var made = new Dictionary<string, MailInlinePicture>(StringComparer.OrdinalIgnoreCase);
            pictures = Array.Empty<MailInlinePicture>();
            if (string.IsNullOrEmpty(cleanHtml)
                || cleanHtml.IndexOf("<img", StringComparison.OrdinalIgnoreCase) < 0) return cleanHtml ?? string.Empty;

            var doc = new HtmlDocument();
            doc.LoadHtml(cleanHtml);
            // The list is taken first because failed pictures are removed from the document during
            // the loop.
            foreach (var img in doc.DocumentNode.Descendants("img").ToList())
            {
                var match = DataPicture.Match(img.GetAttributeValue("src", string.Empty));
                // Only data URLs are converted. Any other source is left untouched.
                if (!match.Success) continue;  // already a cid
                // A malformed picture is dropped so the others still go out.
                byte[] data;
                try { data = Convert.FromBase64String(Regex.Replace(match.Groups[2].Value, @"\s+", string.Empty)); }
                catch (FormatException) { img.Remove(); continue; }
                var picture = MailInlinePicture.For(match.Groups[1].Value, data);
                made[picture.ContentId] = picture;
                img.SetAttributeValue("src", "cid:" + picture.ContentId);
            }
            pictures = made.Values.ToList();
            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>Turns cid references back into the data URLs given for them.</summary>
        public static string FromContentIds(string html, IReadOnlyDictionary<string, string> dataUrls)
        {
            if (string.IsNullOrEmpty(html) || dataUrls == null || dataUrls.Count == 0) return html ?? string.Empty;
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            foreach (var img in doc.DocumentNode.Descendants("img"))
            {
                var src = img.GetAttributeValue("src", string.Empty);
                if (src.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)
                    && dataUrls.TryGetValue(src.Substring(4), out var data))
                    img.SetAttributeValue("src", data);
            }
            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>The distinct picture content ids this document refers to, in document order.</summary>
        public static IReadOnlyList<string> PictureIds(string html) =>
            Regex.Matches(html ?? string.Empty, "cid:(" + Regex.Escape(PictureIdPrefix) + "[A-Za-z0-9]+@mypa)", RegexOptions.IgnoreCase)
                 .Cast<Match>().Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Reads the horizontal placement of a paragraph.</summary>
        private static string AlignOf(HtmlNode node)
        {
            var value = (StyleValue(node, "text-align") ?? node.GetAttributeValue("align", null) ?? string.Empty)
                .Trim().ToLowerInvariant();
            // Only center and right survive, since left is the default and other values such as
            // justify are not carried.
            return value == "center" || value == "right" ? value : null;
        }

        /// <summary>A table's rows, whether directly inside it or inside thead, tbody or tfoot.</summary>
        private static IEnumerable<HtmlNode> RowsOf(HtmlNode table)
        {
            foreach (var child in table.ChildNodes)
            {
                if (child.Name == "tr") yield return child;
                else if (child.Name == "thead" || child.Name == "tbody" || child.Name == "tfoot")
                    foreach (var row in child.ChildNodes.Where(r => r.Name == "tr")) yield return row;
            }
        }

        /// <summary>A declaration's value out of an element's inline style.</summary>
        private static string StyleValue(HtmlNode node, string property)
        {
            var style = node.GetAttributeValue("style", null);
            if (string.IsNullOrEmpty(style)) return null;
            foreach (var declaration in WebUtility.HtmlDecode(style).Split(';'))
            {
                var colon = declaration.IndexOf(':');
                if (colon > 0 && string.Equals(declaration.Substring(0, colon).Trim(), property,
                        StringComparison.OrdinalIgnoreCase))
                    return declaration.Substring(colon + 1).Trim();
            }
            return null;
        }

        /// <summary>A CSS color written as #rgb / #rrggbb or rgb() / rgba(), as lowercase #rrggbb;
        /// null for any other form and for a fully transparent color.</summary>
        public static string ColorOf(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Removing "!important" lets "red !important" fail as a name, while "#f00 !important"
            // still parses.
            value = value.Trim().ToLowerInvariant().Replace("!important", string.Empty).Trim();
            var hex = Regex.Match(value, "^#([0-9a-f]{3}|[0-9a-f]{6})$");
            if (hex.Success)
            {
                var digits = hex.Groups[1].Value;
                // The three-digit form doubles each digit, for example "#a1c" becomes "#aa11cc".
                if (digits.Length == 3) digits = new string(new[] { digits[0], digits[0], digits[1], digits[1], digits[2], digits[2] });
                return "#" + digits;
            }
            var rgb = Regex.Match(value, @"^rgba?\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*(,\s*([\d.]+)\s*)?\)$");
            // Each channel is capped at 255, so rgb(300,0,0) becomes "#ff0000". The function is
            // called only after a successful match.
            int Part(int i) => Math.Min(255, int.Parse(rgb.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture));
            if (rgb.Success)
            {
                if (rgb.Groups[5].Success && double.TryParse(rgb.Groups[5].Value,
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                        out var alpha) && alpha == 0) return null;
                return "#" + Part(1).ToString("x2") + Part(2).ToString("x2") + Part(3).ToString("x2");
            }
            return null;
        }

        /// <summary>Wraps the loose inline content between top-level blocks into paragraphs.</summary>
        private static string WrapLoose(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var output = new StringBuilder();
            var loose = new StringBuilder();
            void Flush()
            {
                var inner = loose.ToString();
                // A picture counts as content even with no text around it.
                if (inner.IndexOf("<img", StringComparison.OrdinalIgnoreCase) >= 0
                    || !string.IsNullOrWhiteSpace(WebUtility.HtmlDecode(Regex.Replace(inner, "<[^>]+>", string.Empty))))
                    output.Append("<p>").Append(inner.Trim()).Append("</p>");
                loose.Clear();
            }
            foreach (var node in doc.DocumentNode.ChildNodes)
            {
                // Only these four blocks stand alone at the top level. Everything else, including
                // br and spans, joins the loose run that is wrapped into one paragraph.
                if (node.NodeType == HtmlNodeType.Element
                    && (node.Name == "p" || node.Name == "ul" || node.Name == "ol" || node.Name == "table"))
                { Flush(); output.Append(node.OuterHtml); }
                else loose.Append(node.OuterHtml);
            }
            Flush();
            return output.ToString();
        }

        /// <summary>Whether an id is an @mention's: 'OWAAM' followed by hex digits.</summary>
        public static bool IsMentionId(string id)
        {
            // The length limit allows 1 to 64 hex digits after the five-letter prefix, and the
            // prefix is case-sensitive.
            if (id == null || id.Length <= 5 || id.Length > 69
                || !id.StartsWith("OWAAM", StringComparison.Ordinal)) return false;
            return id.Skip(5).All(c => c >= '0' && c <= '9' || c >= 'A' && c <= 'F' || c >= 'a' && c <= 'f');
        }

        /// <summary>The distinct, lower-cased addresses of the @mention links in a document.</summary>
        public static IReadOnlyList<string> MentionedAddresses(string cleanHtml)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(cleanHtml ?? string.Empty);
            return doc.DocumentNode.Descendants("a")
                .Where(a => IsMentionId(a.GetAttributeValue("id", null)))
                .Select(a => SafeHref(a.GetAttributeValue("href", null)))
                .Where(href => href != null && href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                .Select(href => Uri.UnescapeDataString(href.Substring("mailto:".Length).Split('?')[0]).Trim().ToLowerInvariant())
                .Where(address => address.Length > 0)
                .Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>Returns the href when it's a web or mail address.</summary>
        public static string SafeHref(string href)
        {
            if (string.IsNullOrWhiteSpace(href)) return null;
            href = WebUtility.HtmlDecode(href).Trim();
            // Relative or unparseable links are rejected. Only absolute http, https and mailto
            // links are returned, in decoded form.
            if (!Uri.TryCreate(href, UriKind.Absolute, out var uri)) return null;
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
                || uri.Scheme == Uri.UriSchemeMailto ? href : null;
        }

        /// <summary>The cleaned document in mail anatomy: zero-margin MsoNormal paragraphs, the
        /// font declared on every paragraph, list item and cell, all inside the compose region's div.</summary>
        public static string ToEmail(string cleanHtml, string fontCss = null)
        {
            fontCss = fontCss ?? MailComposeFont.Current.Css;
            var doc = new HtmlDocument();
            doc.LoadHtml(cleanHtml ?? string.Empty);
            // The list is taken first because the loop rewrites attributes and inner HTML of the
            // nodes it visits.
            foreach (var node in doc.DocumentNode.Descendants().ToList())
            {
                switch (node.Name)
                {
                    case "p":
                        // The alignment is read before RemoveAll clears the attributes it comes
                        // from.
                        var align = AlignOf(node);
                        var alignCss = align == null ? string.Empty : "text-align:" + align + ";";
                        node.Attributes.RemoveAll();
                        node.SetAttributeValue("class", "MsoNormal");
                        node.SetAttributeValue("style", "margin:0;" + alignCss + fontCss);
                        // A paragraph with no text, no line break and no picture gets a
                        // non-breaking space, so it shows as a blank line instead of collapsing.
                        if (string.IsNullOrWhiteSpace(WebUtility.HtmlDecode(node.InnerText).Replace('\u00A0', ' '))
                            && !node.Descendants("br").Any() && !node.Descendants("img").Any())
                            node.InnerHtml = "&nbsp;";   // an empty line
                        break;
                    case "ul":
                    case "ol":
                        node.SetAttributeValue("style", "margin-top:0;margin-bottom:0");
                        break;
                    case "li":
                        node.SetAttributeValue("style", "margin:0;" + fontCss);
                        break;
                    case "table":
                        node.SetAttributeValue("border", "1");
                        node.SetAttributeValue("cellspacing", "0");
                        node.SetAttributeValue("cellpadding", "0");
                        node.SetAttributeValue("width", "100%");
                        node.SetAttributeValue("style", "width:100%;border-collapse:collapse;border:none");
                        break;
                    case "td":
                    case "th":
                        node.SetAttributeValue("valign", "top");
                        node.SetAttributeValue("style", "border:solid #BFBFBF 1pt;padding:0 5.4pt;vertical-align:top;"
                            + fontCss + (node.Name == "th" ? ";font-weight:bold;text-align:left" : string.Empty));
                        break;
                    case "a":
                        // Mentions lose the underline and are wrapped in a span that keeps the
                        // spell checker off the name. Ordinary links stay underlined.
                        node.SetAttributeValue("style", IsMentionId(node.GetAttributeValue("id", null))
                            ? "color:#0563C1;text-decoration:none"
                            : "color:#0563C1;text-decoration:underline");
                        if (IsMentionId(node.GetAttributeValue("id", null)))
                            node.InnerHtml = "<span style=\"mso-no-proof:yes;text-decoration:none;text-underline:none\">"
                                + node.InnerHtml + "</span>";
                        break;
                }
            }
            // The ComposeId div is what Splice, ComposeOf and RestOf look for later. Without it
            // the region can't be found again.
            return "<div id=\"" + ComposeId + "\" style=\"" + fontCss + "\">" + doc.DocumentNode.OuterHtml + "</div>";
        }

        /// <summary>The item with the email block in place of its compose region, or — with none —
        /// inserted as the first child of the body (or of its WordSection1 div).</summary>
        public static string Splice(string itemHtml, string emailBlock)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(string.IsNullOrWhiteSpace(itemHtml)
                ? "<html><head><meta charset=\"utf-8\"></head><body></body></html>" : itemHtml);
            // A null block still yields an empty compose region, so Splice always leaves one in
            // the item.
            var block = HtmlNode.CreateNode(emailBlock ?? ("<div id=\"" + ComposeId + "\"></div>"));
            var ours = doc.GetElementbyId(ComposeId);
            // An existing region is replaced in place, keeping whatever sits around it, such as a
            // signature or quote.
            if (ours != null) { ours.ParentNode.ReplaceChild(block, ours); return doc.DocumentNode.OuterHtml; }
            var body = doc.DocumentNode.SelectSingleNode("//body");
            if (body == null)
                body = (doc.DocumentNode.SelectSingleNode("//html") ?? doc.DocumentNode).AppendChild(HtmlNode.CreateNode("<body></body>"));
            // The class is matched as a whole word, so "WordSection1 x" matches but
            // "WordSection10" does not.
            var wordSection = body.SelectSingleNode(".//div[contains(concat(' ', normalize-space(@class), ' '), ' WordSection1 ')]");
            var section = wordSection ?? body;
            // Inserting first puts the draft above any signature or quoted reply already in the
            // section.
            if (section.FirstChild != null) section.InsertBefore(block, section.FirstChild);
            else section.AppendChild(block);
            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>The compose region's content out of an item, or null when it has none.</summary>
        public static string ComposeOf(string itemHtml)
        {
            if (string.IsNullOrWhiteSpace(itemHtml)) return null;
            var doc = new HtmlDocument();
            doc.LoadHtml(itemHtml);
            return doc.GetElementbyId(ComposeId)?.InnerHtml;
        }

        /// <summary>The item with its compose region removed.</summary>
        public static string RestOf(string itemHtml)
        {
            if (string.IsNullOrWhiteSpace(itemHtml)) return string.Empty;
            var doc = new HtmlDocument();
            doc.LoadHtml(itemHtml);
            var node = doc.GetElementbyId(ComposeId);
            node?.Remove();
            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>The item's body split at the first Outlook marker (see
        /// <see cref="IsOutlookMarker"/>): the content above it, and the marker with everything
        /// after it. Without a marker the whole body is the content.</summary>
        public static (string body, string below) SplitForImport(string itemHtml)
        {
            if (string.IsNullOrWhiteSpace(itemHtml)) return (string.Empty, string.Empty);
            var doc = new HtmlDocument();
            doc.LoadHtml(itemHtml);
            var body = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
            var marker = body.Descendants().FirstOrDefault(IsOutlookMarker);
            if (marker == null) return (body.InnerHtml, string.Empty);
            var before = new HtmlDocument();
            var after = new HtmlDocument();
            Split(body, marker, before.DocumentNode, after.DocumentNode);
            return (before.DocumentNode.InnerHtml, after.DocumentNode.InnerHtml);
        }

        /// <summary>The item with the content above its marker cleaned into the compose region
        /// and the marker with everything after it kept below.</summary>
        public static string Imported(string itemHtml)
        {
            var (content, below) = SplitForImport(itemHtml);
            var doc = new HtmlDocument();
            doc.LoadHtml(string.IsNullOrWhiteSpace(itemHtml) ? "<html><body></body></html>" : itemHtml);
            var body = doc.DocumentNode.SelectSingleNode("//body");
            // Without a body element, the cleaned draft is spliced into the part below the marker.
            if (body == null) return Splice(below, ToEmail(Clean(content)));
            // The whole body is rebuilt, so anything in it is replaced by the cleaned draft
            // followed by the marker and the content after it.
            body.InnerHtml = ToEmail(Clean(content)) + below;
            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>Whether the item carries the header of a replied-to or forwarded message.</summary>
        public static bool HasQuote(string itemHtml)
        {
            if (string.IsNullOrWhiteSpace(itemHtml)) return false;
            var doc = new HtmlDocument();
            doc.LoadHtml(itemHtml);
            return doc.DocumentNode.Descendants().Any(n =>
            {
                if (n.NodeType != HtmlNodeType.Element) return false;
                var id = n.GetAttributeValue("id", string.Empty);
                if (id.Equals("divRplyFwdMsg", StringComparison.OrdinalIgnoreCase)
                    || id.Equals("appendonsend", StringComparison.OrdinalIgnoreCase)) return true;
                var style = n.GetAttributeValue("style", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
                // A div with no border except a solid top border is the separator line above a
                // quoted header.
                return n.Name == "div" && style.Contains("border:none") && style.Contains("border-top:solid");
            });
        }

        /// <summary>Copies the children of <paramref name="node"/> ahead of the marker into
        /// <paramref name="before"/> and the marker onwards into <paramref name="after"/>,
        /// splitting each element that contains the marker; whether the marker was met.</summary>
        private static bool Split(HtmlNode node, HtmlNode marker, HtmlNode before, HtmlNode after)
        {
            var found = false;
            foreach (var child in node.ChildNodes)
            {
                // Once the marker has been met, every later sibling goes below unchanged.
                if (found)
                    after.AppendChild(child.CloneNode(true));
                else if (child == marker)
                {
                    after.AppendChild(child.CloneNode(true));
                    found = true;
                }
                else if (child.Descendants().Contains(marker))
                {
                    // Shallow clones keep the element's tag and attributes on both sides while its
                    // children are divided between them.
                    var head = child.CloneNode(false);
                    var tail = child.CloneNode(false);
                    Split(child, marker, head, tail);
                    // The upper copy is added only when something came before the marker. The
                    // lower copy always is, because it holds the marker.
                    if (head.HasChildNodes) before.AppendChild(head);
                    after.AppendChild(tail);
                    found = true;
                }
                else
                    before.AppendChild(child.CloneNode(true));
            }
            return found;
        }

        /// <summary>Whether an element starts Outlook's signature or the quoted message.</summary>
        private static bool IsOutlookMarker(HtmlNode node)
        {
            if (node.NodeType != HtmlNodeType.Element) return false;
            var id = node.GetAttributeValue("id", string.Empty);
            if (id.Equals("Signature", StringComparison.OrdinalIgnoreCase)
                || id.Equals("divRplyFwdMsg", StringComparison.OrdinalIgnoreCase)
                || id.Equals("appendonsend", StringComparison.OrdinalIgnoreCase)
                || id.Equals("mail-editor-reference-message-container", StringComparison.OrdinalIgnoreCase)) return true;
            if (node.Name == "a"
                && node.GetAttributeValue("name", string.Empty).StartsWith("_MailAutoSig", StringComparison.OrdinalIgnoreCase)) return true;
            // A span bookmarked as the signature marks its start even when the anchor itself is
            // absent.
            if (node.Name == "span"
                && node.GetAttributeValue("style", string.Empty).IndexOf("mso-bookmark:_MailAutoSig", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var style = node.GetAttributeValue("style", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            // This is the same separator rule HasQuote uses.
            return node.Name == "div" && style.Contains("border:none") && style.Contains("border-top:solid");
        }

        /// <summary>Whether the stored compose document can still account for the draft in the item —
        /// either because the raw carriage is unchanged, or because Outlook's saved body is the same
        /// authored text stripped of the markup Outlook is allowed to redecorate.</summary>
        public static bool StillWritten(string storedCompose, string storedChecksum, string itemHtml)
        {
            if (storedCompose == null) return false;
            // An identical checksum means the item is unchanged since it was written, so no text
            // comparison is needed.
            if (string.Equals(storedChecksum, Checksum(itemHtml), StringComparison.Ordinal)) return true;
            var stored = Words(MailSendChecks.PlainText(storedCompose));
            var compose = ComposeOf(itemHtml);
            // When the region survives, its text must match the stored text exactly, after
            // whitespace is collapsed.
            if (compose != null) return string.Equals(stored, Words(MailSendChecks.PlainText(compose)), StringComparison.Ordinal);
            var body = Words(MailSendChecks.PlainText(BodyOf(itemHtml)));
            // Without the region, the body must begin with the stored text. An empty stored text
            // never matches here, so it can't vouch for any body.
            return stored.Length > 0 && body.StartsWith(stored, StringComparison.Ordinal);
        }

        /// <summary>The text with each run of whitespace collapsed to one space.</summary>
        private static string Words(string text)
            => Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();

        /// <summary>The body markup without styles, scripts and head.</summary>
        private static string BodyOf(string itemHtml)
        {
            if (string.IsNullOrWhiteSpace(itemHtml)) return string.Empty;
            var doc = new HtmlDocument();
            doc.LoadHtml(itemHtml);
            var body = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
            // The XPath starts from the document root, so style, script and head elements are
            // removed anywhere, not only inside the body.
            foreach (var node in body.SelectNodes("//style|//script|//head") ?? Enumerable.Empty<HtmlNode>()) node.Remove();
            return body.InnerHtml;
        }

        /// <summary>SHA-256 fingerprint of an item's HTML, line breaks ignored.</summary>
        public static string Checksum(string itemHtml)
        {
            // Line breaks are removed before hashing, so switching between CRLF and LF does not
            // change the checksum.
            var normalized = (itemHtml ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", string.Empty);
        }
    }
}
