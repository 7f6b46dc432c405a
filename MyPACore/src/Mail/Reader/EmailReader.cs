/*
 * Turns an email body, whether HTML, plain text or appointment text, into a ReaderDocument made of
 * typed blocks. The blocks are split into body, signature, earlier quoted messages and footer, and
 * the document also carries gathered links. FromHtml parses with HtmlAgilityPack and hands the
 * tree to a private Builder. Its Walk visits nodes without recursion, while Enter and Exit keep a
 * stack of inherited state (style, link, quote depth, table mode, mute); FromPlainText feeds lines
 * through ReadPlainText into the same Builder. Text gathers into styled runs, Flush turns them
 * into blocks, and Add files each block by the current state into earlier messages, signature or
 * body until MaxBlocks is reached. Finish must come last: it flushes pending text, tidies the body
 * (repeated links, bulk-mail menus, small print, facts) and builds the document, and FromHtml
 * makes a second, lenient Builder when the first reads nothing but passed over hidden parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using HtmlAgilityPack;

namespace MyPA.Mail.Reader
{
    /// <summary>Turns an email body into its words and structure.</summary>
    public static class EmailReader
    {
        /// <summary>Markup is cut at this length before it is parsed; characters after
        /// it are not read.</summary>
        public const int MaxHtmlChars = 1500000;

        /// <summary>A reading holds at most this many blocks. A longer mail is cut off
        /// and <see cref="ReaderDocument.Truncated"/> is set.</summary>
        public const int MaxBlocks = 1500;

        /// <summary>Reads html mail. Never returns null; a body with nothing readable
        /// gives an empty reading.</summary>
        public static ReaderDocument FromHtml(string html, CancellationToken cancel = default(CancellationToken))
        {
            // Null, empty and whitespace-only markup all return the shared empty reading before
            // any parsing is done.
            if (string.IsNullOrWhiteSpace(html))
            {
                return ReaderDocument.Empty;
            }
            bool truncated = false;
            // Longer markup is cut to its first MaxHtmlChars characters, which may split a tag in
            // half; the flag is carried into Finish so the result reports Truncated even when the
            // block limit is never reached.
            if (html.Length > MaxHtmlChars)
            {
                html = html.Substring(0, MaxHtmlChars);
                truncated = true;
            }

            // The whole tree is built before anything is read; cancellation is checked once after
            // loading, then once per 256 nodes inside Walk.
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(html);
            cancel.ThrowIfCancellationRequested();

            // The first pass is strict: visibility:hidden, zero opacity and a zero font size all
            // hide or mute text and set PassedOverHidden.
            Builder builder = new Builder(cancel);
            builder.Walk(document.DocumentNode);
            ReaderDocument result = builder.Finish(truncated);
            // The retry runs only when the strict pass produced nothing and something was actually
            // skipped, so a mail that is genuinely empty is not walked twice.
            if (result.IsEmpty && builder.PassedOverHidden)
            {
                // Nothing readable came out but hidden parts were passed over: read
                // again, leniently.
                cancel.ThrowIfCancellationRequested();
                // A fresh Builder is needed because the first one's lists, counters and flags are
                // already filled. In lenient mode display:none and a zero max-height with hidden
                // overflow still hide, but visibility:hidden, zero opacity and zero font size do
                // not.
                builder = new Builder(cancel, lenient: true);
                builder.Walk(document.DocumentNode);
                result = builder.Finish(truncated);
            }
            return result;
        }

        /// <summary>Reads a plain-text body line by line. Links are found from their
        /// addresses.</summary>
        public static ReaderDocument FromPlainText(string text, CancellationToken cancel = default(CancellationToken), bool converted = false)
        {
            // Uses the same empty-input and length rules as FromHtml; plain text gets no lenient
            // retry, since ReadPlainText never sets PassedOverHidden.
            if (string.IsNullOrWhiteSpace(text))
            {
                return ReaderDocument.Empty;
            }
            bool truncated = false;
            if (text.Length > MaxHtmlChars)
            {
                text = text.Substring(0, MaxHtmlChars);
                truncated = true;
            }
            Builder builder = new Builder(cancel);
            // converted is passed through to SplitPlainLine, where it decides whether a bracketed
            // address with no words before it is dropped or kept.
            builder.ReadPlainText(text, converted);
            return builder.Finish(truncated);
        }

        /// <summary>Reads appointment text: the schedule part is the reading, and the
        /// joining details are added to its footer.</summary>
        public static ReaderDocument FromMeetingText(string text, CancellationToken cancel = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return ReaderDocument.Empty;
            }
            string details;
            // SplitJoinDetails returns the schedule text and hands back the joining details
            // through its out parameter; both parts are then read as converted plain text.
            string safety = MeetingText.SplitJoinDetails(text, out details);
            ReaderDocument schedule = FromPlainText(safety, cancel, converted: true);
            // Without any joining details the schedule reading is returned unchanged.
            if (string.IsNullOrWhiteSpace(details))
            {
                return schedule;
            }
            ReaderDocument extra = FromPlainText(details, cancel, converted: true);
            // The combined footer keeps the schedule's own footer first, then every body block and
            // footer block of the details reading; the details' signature, earlier messages, links
            // and image count are not carried over.
            List<ReaderBlock> footer = new List<ReaderBlock>(schedule.Footer);
            footer.AddRange(extra.Body);
            footer.AddRange(extra.Footer);
            // A new document is built because only the footer and the Truncated flag differ; every
            // other part comes from the schedule reading.
            return new ReaderDocument(schedule.Body, schedule.Signature, schedule.Earlier, schedule.EarlierMessages,
                schedule.ImagesRemoved, schedule.Truncated || extra.Truncated, footer,
                schedule.Links, schedule.SentByProgram, schedule.UnsubscribeLink);
        }

        /// <summary>
        /// Separator lines that open a quoted or forwarded message; IsQuotedHeader matches them at
        /// the start of a block, ignoring case.
        /// </summary>
        static readonly string[] OriginalMessageMarkers = new string[]
        {
            "-----Original Message-----",
            "-----Original Appointment-----",
            "-------- Original Message --------",
            "-----Ursprüngliche Nachricht-----",
            "---------- Forwarded message ---------",
            "Begin forwarded message:",
        };

        /// <summary>
        /// Sender labels in several languages, including variants with a space before the colon;
        /// IsQuotedHeader pairs them with SentWords, and HeaderValue reads the value after them.
        /// </summary>
        static readonly string[] FromWords = new string[] { "From:", "Von:", "De:", "De :", "Da:", "Van:", "Från:", "Fra:" };

        /// <summary>
        /// Date labels. One of these must follow a sender label for a block to count as a quoted
        /// header, and HeaderValue also ends a sender value where one of them begins.
        /// </summary>
        static readonly string[] SentWords = new string[]
        {
            "Sent:", "Date:", "Gesendet:", "Datum:", "Envoyé:", "Envoyé :",
            "Enviado:", "Inviato:", "Verzonden:", "Skickat:", "Sendt:"
        };

        /// <summary>
        /// Endings of an attribution line, a name or date followed by a wrote word; matched against
        /// the trimmed end of a short block.
        /// </summary>
        static readonly string[] WroteWords = new string[] { "wrote:", "schrieb:", "a écrit :", "a écrit:", "escribió:", "scrisse:", "schreef:" };

        /// <summary>
        /// Decides whether a block's plain text is the header of a quoted message: either it starts
        /// with a separator marker, or it starts with a sender label and a date label appears after
        /// that label within the first 400 characters. Example: "From: A Sent: Monday" matches
        /// From: and then finds Sent: at index 8, inside the window.
        /// </summary>
        internal static bool IsQuotedHeader(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            foreach (string marker in OriginalMessageMarkers)
            {
                if (text.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            // The header block begins with From: and continues with Sent:, possibly
            // across more than one line.
            foreach (string from in FromWords)
            {
                if (text.StartsWith(from, StringComparison.OrdinalIgnoreCase))
                {
                    // The window is capped at the text length, so a short block is searched whole;
                    // the date search starts after the sender label, so the label itself is never
                    // counted.
                    int window = Math.Min(text.Length, 400);
                    foreach (string sent in SentWords)
                    {
                        int at = text.IndexOf(sent, from.Length, StringComparison.OrdinalIgnoreCase);
                        // Because the search begins past index 0, at > 0 only rejects the
                        // not-found result of -1 here.
                        if (at > 0 && at < window)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Blocks over 250 characters are taken as prose, not an attribution line, and are rejected
        /// before the suffix check.
        /// </summary>
        internal static bool IsWroteLine(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 250)
            {
                return false;
            }
            // Trailing whitespace is removed so a line ending in the wrote word followed by spaces
            // still matches.
            string t = text.TrimEnd();
            foreach (string wrote in WroteWords)
            {
                if (t.EndsWith(wrote, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Reduces the lines a reply separator carries to its name and
        /// date; the addresses add nothing at the size the reading shows them.</summary>
        public static string DescribeQuotedHeader(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Line endings are normalised and the lines scanned once. The first line carrying a
            // sender label and the first carrying a date label are found independently, so a
            // header with both on one line reads the same as one with them on separate lines.
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            string from = null;
            string sent = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Only the first match of each label is kept; later lines cannot overwrite it.
                if (from == null)
                {
                    from = HeaderValue(line, FromWords);
                }
                if (sent == null)
                {
                    sent = HeaderValue(line, SentWords);
                }
            }
            // With a sender, only the name is shown, joined to the date by a middle dot. Example:
            // the line From: Sales Team <s@x> Sent: Monday gives the sender value Sales Team
            // <s@x>, cut before " Sent:", the name Sales Team and the date Monday, so the result
            // is Sales Team · Monday.
            if (from != null)
            {
                from = NameOnly(from);
                // A sender reduced to nothing falls back to the date alone, which may itself be
                // null.
                if (from.Length == 0)
                {
                    return sent;
                }
                return sent == null ? from : from + " · " + sent;
            }
            // No From: line: the first line after any original-message marker
            // describes the message.
            int first = 0;
            // Only the first line is tested for a separator marker; when it has one, the
            // description comes from the second line instead.
            foreach (string marker in OriginalMessageMarkers)
            {
                if (lines[0].Trim().StartsWith(marker, StringComparison.OrdinalIgnoreCase))
                {
                    first = 1;
                    break;
                }
            }
            // A single line holding only a marker has no second line to describe it.
            if (first >= lines.Length)
            {
                return null;
            }
            // An empty chosen line gives null rather than an empty string.
            string who = lines[first].Trim();
            return who.Length > 0 ? who : null;
        }

        /// <summary>
        /// Field labels that end a sender or date value when they appear later on the same line
        /// after a space.
        /// </summary>
        static readonly string[] HeaderCuts = new string[]
        {
            "To:", "Cc:", "CC:", "Subject:", "An:", "Betreff:", "Objet :", "Objet:", "Asunto:", "Oggetto:", "Onderwerp:", "Ämne:", "Emne:"
        };

        /// <summary>The value after the first of the words found on a line, cut before
        /// the next header field or date word on the same line.</summary>
        static string HeaderValue(string line, string[] words)
        {
            // Words are tried in array order and the first one found at a valid position wins,
            // even when another word appears earlier on the line.
            foreach (string word in words)
            {
                int at = line.IndexOf(word, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                {
                    continue;
                }
                // At the line's start or after a space, never inside another word.
                if (at > 0 && !char.IsWhiteSpace(line[at - 1]))
                {
                    continue;
                }
                // Only the first occurrence of each word is checked; when it sits inside another
                // word, the next word in the list is tried, not a later occurrence of the same
                // one.
                string rest = line.Substring(at + word.Length).Trim();
                int end = rest.Length;
                // The value runs to the earliest later field label or date label that follows a
                // space, or to the end of the line when there is none.
                foreach (string cut in HeaderCuts)
                {
                    int next = rest.IndexOf(" " + cut, StringComparison.OrdinalIgnoreCase);
                    if (next > 0 && next < end)
                    {
                        end = next;
                    }
                }
                foreach (string dated in SentWords)
                {
                    int next = rest.IndexOf(" " + dated, StringComparison.OrdinalIgnoreCase);
                    if (next > 0 && next < end)
                    {
                        end = next;
                    }
                }
                return rest.Substring(0, end).Trim();
            }
            return null;
        }

        /// <summary>Drops the address from a sender; the bare-address form where no name
        /// was written beside it.</summary>
        static string NameOnly(string from)
        {
            // Text before the first '<' is taken as the name, stripped of quotes and spaces.
            // Example: "Sales Team" <s@x> gives Sales Team.
            int lt = from.IndexOf('<');
            string name = (lt >= 0 ? from.Substring(0, lt) : from).Trim().Trim('"', '\'', ' ');
            if (name.Length > 0)
            {
                return name;
            }
            // With no name, the text between the angle brackets is returned, so <s@x> gives s@x;
            // without brackets the whole trimmed value is returned.
            int gt = from.IndexOf('>');
            return lt >= 0 && gt > lt ? from.Substring(lt + 1, gt - lt - 1).Trim() : from.Trim();
        }

        /// <summary>True where a paragraph opens a signature.</summary>
        internal static bool StartsSignature(string text)
        {
            // Null or empty text never opens a signature.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string t = text.Trim();
            // A block holding nothing but a double dash, an em dash or two underscores is a
            // separator on its own.
            if (t == "--" || t == "—" || t == "__")
            {
                return true;
            }
            // A block whose first line is the "--" separator, with or without a trailing space,
            // also counts. Flush files that block and everything after it in the signature.
            if (t.StartsWith("--\n", StringComparison.Ordinal) || t.StartsWith("-- \n", StringComparison.Ordinal))
            {
                return true;
            }
            // Automatic sending lines added by devices and mail apps, matched at the start of the
            // trimmed text, ignoring case.
            foreach (string start in SignatureStarts)
            {
                if (t.StartsWith(start, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        static readonly string[] SignatureStarts = new string[]
        {
            "Sent from my ", "Get Outlook for ", "Sent from Outlook for ", "Sent from Mail for Windows"
        };

        /// <summary>
        /// Phrases of legal and delivery notes. Any of them found in a block of the body's second
        /// half starts the footer, whether or not the mail counts as bulk.
        /// </summary>
        static readonly string[] SmallPrint = new string[]
        {
            "this email and any attachments", "this e-mail and any attachments", "this message and any attachments",
            "if you are not the intended recipient", "intended solely for", "intended only for the",
            "registered office", "registered in england", "all rights reserved",
            "this email was sent to", "this e-mail was sent to", "this message was sent to",
            "please do not reply to this", "do not reply to this email", "do not reply to this message",
            "you are receiving this", "you're receiving this", "you received this email", "you have received this email"
        };

        /// <summary>
        /// Phrases that start the footer only when the body counts as bulk mail, that is, when it
        /// holds LinksInBulkMail or more distinct link spans.
        /// </summary>
        static readonly string[] SmallPrintInBulkMail = new string[]
        {
            "unsubscribe", "email preferences", "manage your preferences", "manage preferences",
            "notification settings", "privacy policy", "privacy notice", "terms of use",
            "terms and conditions", "©", "copyright"
        };

        /// <summary>Only http, https and mailto addresses of at most 4000 characters
        /// are kept as links; anything else gives null.</summary>
        internal static string SafeLink(string href)
        {
            // Whitespace is trimmed, and entities are decoded only when an ampersand is present,
            // so &amp; in a query string becomes &. The scheme check ignores case; relative paths
            // and any other scheme return null.
            if (string.IsNullOrWhiteSpace(href))
            {
                return null;
            }
            string h = href.Trim();
            if (h.IndexOf('&') >= 0)
            {
                h = HtmlEntity.DeEntitize(h);
            }
            return h.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   h.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                   h.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                ? (h.Length > 4000 ? null : h)
                : null;
        }

        /// <summary>
        /// Finds http, https and mailto addresses in plain text. A match ends only at whitespace,
        /// angle brackets or a double quote, so trailing punctuation is included and later trimmed
        /// by SplitPlainLine.
        /// </summary>
        static readonly Regex UrlPattern = new Regex("(https?://|mailto:)[^\\s<>\"]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Holds all state for one reading and is not reused. Characters gather in _run, which
        /// becomes a ReaderRun whenever the style or link changes; runs collect in _runs until
        /// Flush turns them into one ReaderBlock for Add to file. Enter saves the inherited state
        /// in a Frame and Exit restores it, so the style, link, preformatting, quote depth, table
        /// mode and mute always end with the element that set them.
        /// </summary>
        sealed class Builder
        {
            readonly CancellationToken _cancel;
            /// <summary>
            /// Longest text, in characters, that may name a link: it bounds both an image's alt
            /// text and the words before a bracketed address in plain text.
            /// </summary>
            const int LongestLinkWords = 80;

            // A body with this many distinct links reads as bulk mail.
            const int LinksInBulkMail = 8;

            // A link whose words run longer than this is no menu entry.
            const int LongestMenuLink = 32;

            /// <summary>
            /// The three regions a flushed block can be filed in. TotalBlocks counts only these,
            /// not the footer, which Tidy fills later from the body.
            /// </summary>
            readonly List<ReaderBlock> _body = new List<ReaderBlock>();
            readonly List<ReaderBlock> _signature = new List<ReaderBlock>();
            readonly List<ReaderBlock> _earlier = new List<ReaderBlock>();
            /// <summary>
            /// _runs holds the finished runs of the current block; _run gathers the characters of
            /// the run being written, under _runStyle and _runLink.
            /// </summary>
            readonly List<ReaderRun> _runs = new List<ReaderRun>();
            readonly StringBuilder _run = new StringBuilder();
            ReaderStyle _runStyle;
            string _runLink;
            /// <summary>
            /// _pendingSpace collapses any amount of whitespace into one space, written only before
            /// the next visible character. _trailingBreaks counts line breaks since that character,
            /// _hasText turns true once the block has visible text, and _lineStart keeps a space
            /// from opening a line.
            /// </summary>
            bool _pendingSpace;
            int _trailingBreaks;
            bool _hasText;
            bool _lineStart = true;

            /// <summary>
            /// Kind, level and marker of the block being gathered. _kindDepth is the frame count
            /// when the kind was started, plus one; once Exit leaves the stack shallower than that,
            /// the kind falls back to Paragraph.
            /// </summary>
            ReaderBlockKind _kind;
            int _level;
            string _marker;
            int _kindDepth;

            /// <summary>
            /// Lists that are open, innermost last; their count gives a list item its level.
            /// </summary>
            readonly List<ListContext> _lists = new List<ListContext>();
            /// <summary>
            /// One frame for each entered element still open, holding what Exit must restore.
            /// </summary>
            readonly Stack<Frame> _frames = new Stack<Frame>();
            ReaderStyle _style;
            string _link;
            bool _pre;
            int _quoteDepth;
            /// <summary>
            /// _dataTable marks the current table as a data grid. Inside its rows, _inDataRow keeps
            /// all cells in one TableRow block, and _cellIndex counts cells so tabs go only between
            /// them.
            /// </summary>
            bool _dataTable;
            bool _inDataRow;
            int _cellIndex;

            /// <summary>
            /// Once set, _inEarlier files every later block in earlier messages; nothing in the
            /// builder clears it again.
            /// </summary>
            bool _inEarlier;
            /// <summary>
            /// _signatureDepth counts open signature elements. _signatureTail files everything
            /// after a signature opener in the signature, and _paragraphIsSignature marks the
            /// current block as coming from a signature bookmark.
            /// </summary>
            int _signatureDepth;
            bool _signatureTail;
            bool _paragraphIsSignature;
            /// <summary>
            /// Total block count at the last Join; starting it at -100 means the first Join is
            /// never counted as back to back.
            /// </summary>
            int _blocksAtLastJoin = -100;
            /// <summary>
            /// _earlierMessages counts quoted messages, _images counts pictures in the body,
            /// _visited paces the cancellation checks, and _full stops reading once MaxBlocks is
            /// reached.
            /// </summary>
            int _earlierMessages;
            int _images;
            int _visited;
            bool _full;
            /// <summary>
            /// _footer is filled only by SplitFooter from the tail of the body; _links holds the
            /// menu links gathered by CollectMenus.
            /// </summary>
            readonly List<ReaderBlock> _footer = new List<ReaderBlock>();
            readonly List<ReaderLink> _links = new List<ReaderLink>();
            /// <summary>
            /// While set, text is dropped. In strict mode a zero font size sets it, and frames
            /// carry it down to children and restore it on Exit.
            /// </summary>
            bool _mute;
            // Characters written, so a link that wrote none can take its picture's text.
            int _written;
            /// <summary>
            /// Alt text of the first suitable image inside the link currently open, written by Exit
            /// when the link wrote no words.
            /// </summary>
            string _linkPicture;
            /// <summary>
            /// _bulk records Tidy's bulk-mail decision. _lastFiled is the list that took the latest
            /// block, so Join can look back at that block wherever it went.
            /// </summary>
            bool _bulk;
            List<ReaderBlock> _lastFiled;

            public Builder(CancellationToken cancel, bool lenient = false)
            {
                _cancel = cancel;
                _lenient = lenient;
            }

            /// <summary>
            /// Fixed for the life of the builder: lenient mode relaxes the hiding rules in StyleOf
            /// and stops zero font sizes from muting text.
            /// </summary>
            readonly bool _lenient;

            /// <summary>
            /// Blocks filed so far across body, signature and earlier messages; Add compares it
            /// with MaxBlocks, and Join uses it to detect back-to-back boundaries.
            /// </summary>
            int TotalBlocks => _body.Count + _signature.Count + _earlier.Count;

            /// <summary>True where a part of the mail was hidden and passed over.</summary>
            public bool PassedOverHidden { get; private set; }

            /// <summary>
            /// Visits the tree in document order without recursion, so deep nesting cannot exhaust
            /// the call stack. Each element that Enter accepts is pushed as a frame and closed by
            /// exactly one Exit: at once when it has no children, or when the climb passes back
            /// through it as a parent. A node that Enter refuses is skipped together with its whole
            /// subtree.
            /// </summary>
            public void Walk(HtmlNode root)
            {
                // The root itself is never entered; the walk starts at its first child and ends
                // when climbing reaches the root again.
                HtmlNode node = root.FirstChild;
                while (node != null && !_full)
                {
                    // The mask makes the cancellation check run once every 256 nodes.
                    if ((++_visited & 255) == 0)
                    {
                        _cancel.ThrowIfCancellationRequested();
                    }
                    bool entered = Enter(node);
                    if (entered && node.FirstChild != null)
                    {
                        node = node.FirstChild;
                        continue;
                    }
                    // An entered element with no children is closed at once, so its frame does not
                    // spill onto its siblings.
                    if (entered)
                    {
                        Exit();
                    }
                    // Climbs until it finds a node with a next sibling. Every parent passed on the
                    // way was descended into, and so entered, so each one's frame is closed here.
                    while (true)
                    {
                        if (node.NextSibling != null)
                        {
                            node = node.NextSibling;
                            break;
                        }
                        node = node.ParentNode;
                        // Reaching the root ends the walk without an Exit, because the root was
                        // never entered.
                        if (node == null || node == root)
                        {
                            node = null;
                            break;
                        }
                        Exit();
                    }
                }
            }

            public ReaderDocument Finish(bool truncated)
            {
                // Flushes the last block, tidies the body and strips rules at the region ends
                // before building the document. The earlier-messages count is at least 1 whenever
                // an earlier block exists and 0 otherwise, and Truncated is set by cut input or by
                // reaching MaxBlocks.
                Flush();
                Tidy();
                // Rules are trimmed after Tidy, so a rule left at the body's end by SplitFooter is
                // removed too; earlier messages keep theirs.
                TrimRules(_body);
                TrimRules(_signature);
                TrimRules(_footer);
                ReaderDocument result = new ReaderDocument(_body, _signature, _earlier,
                    _earlier.Count > 0 ? Math.Max(1, _earlierMessages) : 0, _images, truncated || _full, _footer,
                    _links, _bulk, FindUnsubscribeLink());
                return result;
            }

            static void TrimRules(List<ReaderBlock> blocks)
            {
                // A rule at either end of a region frames nothing.
                while (blocks.Count > 0 && blocks[blocks.Count - 1].Kind == ReaderBlockKind.Rule)
                {
                    blocks.RemoveAt(blocks.Count - 1);
                }
                while (blocks.Count > 0 && blocks[0].Kind == ReaderBlockKind.Rule)
                {
                    blocks.RemoveAt(0);
                }
            }

            /// <summary>
            /// Handles one node on the way down and returns whether it was pushed as a frame whose
            /// children Walk should visit. Text and other non-element nodes, skipped names, img,
            /// br, hr, hidden elements and list-marker runs all return false, so Walk never
            /// descends into them.
            /// </summary>
            bool Enter(HtmlNode node)
            {
                switch (node.NodeType)
                {
                    case HtmlNodeType.Text:
                        // Text goes straight into the current run, under the style and link of the
                        // enclosing frames.
                        AppendText(((HtmlTextNode)node).Text);
                        return false;
                    case HtmlNodeType.Element:
                        break;
                    default:
                        return false;
                }
                string name = node.Name;
                if (IsSkipped(name))
                {
                    return false;
                }
                // Images add no text: they are counted and may give the surrounding link its
                // words.
                if (name == "img")
                {
                    CountImage(node);
                    NotePictureInLink(node);
                    return false;
                }
                if (name == "br")
                {
                    AppendLineBreak();
                    return false;
                }
                // A horizontal rule ends the current block and stands as a block of its own at the
                // current quote depth.
                if (name == "hr")
                {
                    Flush();
                    Add(new ReaderBlock(ReaderBlockKind.Rule, null, 0, null, _quoteDepth));
                    return false;
                }

                // Style is read before any frame is built, because a hidden element or a
                // list-marker run is never pushed.
                StyleInfo info = StyleOf(node, _lenient);
                if (info.Hidden || node.Attributes.Contains("hidden"))
                {
                    // Not read, but noted: used where a message would otherwise read
                    // as empty.
                    PassedOverHidden = true;
                    return false;
                }
                // A counter Word wrote as its own run becomes the list item's marker.
                if (info.ListMarker)
                {
                    TakeWordListMarker(node);
                    return false;
                }

                // The frame captures the state to restore on Exit, taken before this element
                // changes any of it.
                Frame frame = new Frame
                {
                    Node = node,
                    Style = _style,
                    Link = _link,
                    Pre = _pre,
                    QuoteDepth = _quoteDepth,
                    DataTable = _dataTable,
                    InDataRow = _inDataRow,
                    Mute = _mute
                };
                // In strict mode a zero font size mutes the text of this element and of what it
                // holds, and counts as hidden so the lenient retry can read it.
                if (info.NoSize && !_lenient)
                {
                    _mute = true;
                    PassedOverHidden = true;
                }
                else if (info.Sized || name == "table" || name == "td" || name == "th")
                {
                    // A sized element, a table or a cell ends the mute a zero size began.
                    _mute = false;
                }

                // Ids lose every leading x_ prefix before matching, so x_Signature and
                // x_x_Signature both match Signature; classes are matched by substring instead.
                string id = Unprefixed(node.GetAttributeValue("id", null));
                string cls = node.GetAttributeValue("class", null);

                // The reply boundary is tested before the signature test, so once Join switches to
                // earlier messages, a signature inside the quoted part is not taken as this mail's
                // own.
                if (StartsQuotedMessage(name, id, cls, node, info))
                {
                    Join();
                }
                // Signature elements count only outside earlier messages. The block before is
                // flushed so it stays in the body, and the frame records that Exit must close the
                // signature.
                if (!_inEarlier && IsSignature(id, cls))
                {
                    Flush();
                    frame.Signature = true;
                    _signatureDepth++;
                }
                // A signature bookmark marks only the block being gathered; Flush then turns it
                // into a signature tail that files this block and the rest of the mail in the
                // signature.
                if (info.SignatureBookmark)
                {
                    _paragraphIsSignature = true;
                }

                // Inline style from the style attribute adds to the inherited flags, and tag-based
                // styles add on top; flags are only ever added here, and Exit restores the saved
                // value.
                _style |= info.Inline;
                switch (name)
                {
                    case "strong":
                    case "b":
                        _style |= ReaderStyle.Bold;
                        break;
                    case "em":
                    case "i":
                        _style |= ReaderStyle.Italic;
                        break;
                    case "ins":
                    case "u":
                        _style |= ReaderStyle.Underline;
                        break;
                    case "strike":
                    case "del":
                    case "s":
                        _style |= ReaderStyle.Strike;
                        break;
                    case "mark":
                        _style |= ReaderStyle.Highlight;
                        break;
                    // Only an href that SafeLink accepts becomes the current link; an unsafe one
                    // leaves the inherited link in place, and the frame is not marked as an
                    // anchor. Written records the characters written so far, so Exit can tell
                    // whether the link wrote any words.
                    case "a":
                    {
                        string href = EmailReader.SafeLink(node.GetAttributeValue("href", null));
                        if (href != null)
                        {
                            _link = href;
                            _linkPicture = null;
                            frame.Anchor = true;
                            frame.Written = _written;
                        }
                        break;
                    }
                }

                if (IsBlock(name))
                {
                    frame.Block = true;
                    // Inside a data row, cells and other blocks do not end the row's block: a cell
                    // after the first is preceded by a tab, and any other block by a space. Rows
                    // and nested tables still flush.
                    if (_inDataRow && name != "tr" && name != "table")
                    {
                        if (name == "td" || name == "th")
                        {
                            if (_cellIndex > 0)
                            {
                                AppendCellBreak();
                            }
                            _cellIndex++;
                        }
                        else
                        {
                            // Other blocks inside a data row are only a space apart.
                            _pendingSpace = true;
                        }
                    }
                    else
                    {
                        Flush();
                    }
                    switch (name)
                    {
                        case "h1": StartKind(ReaderBlockKind.Heading, 1); break;
                        case "h2": StartKind(ReaderBlockKind.Heading, 2); break;
                        case "h3": StartKind(ReaderBlockKind.Heading, 3); break;
                        case "h4": StartKind(ReaderBlockKind.Heading, 4); break;
                        case "h5": StartKind(ReaderBlockKind.Heading, 5); break;
                        case "h6": StartKind(ReaderBlockKind.Heading, 6); break;
                        case "ul":
                        case "ol":
                            frame.List = true;
                            // Numbering starts at the start attribute, with values below 1 raised
                            // to 1; a missing attribute gives 1.
                            _lists.Add(new ListContext
                            {
                                Ordered = name == "ol",
                                Next = Math.Max(1, node.GetAttributeValue("start", 1))
                            });
                            break;
                        case "li":
                            StartListItem();
                            break;
                        // Each blockquote raises the depth recorded in the blocks within it; Exit
                        // brings it back down.
                        case "blockquote":
                            _quoteDepth++;
                            break;
                        case "pre":
                            _pre = true;
                            break;
                        // Each table is judged once on entry. _inDataRow is cleared, so a nested
                        // table inside a data cell starts outside any row until its own rows are
                        // entered.
                        case "table":
                            _dataTable = LooksLikeData(node);
                            _inDataRow = false;
                            break;
                        // Each row of a data table becomes one TableRow block, and its cell count
                        // starts again from zero.
                        case "tr":
                            if (_dataTable)
                            {
                                _inDataRow = true;
                                _cellIndex = 0;
                                StartKind(ReaderBlockKind.TableRow, 0);
                            }
                            break;
                    }
                    // StartKind resets the marker, so these paragraphs always start as level-1
                    // items with a bullet; a marker run found later inside the paragraph replaces
                    // it.
                    if (name == "p" && cls != null && cls.IndexOf("MsoListParagraph", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        StartKind(ReaderBlockKind.ListItem, 1);
                        _marker = _marker ?? "•";
                    }
                }

                _frames.Push(frame);
                return true;
            }

            /// <summary>
            /// Undoes Enter for the innermost frame. A block element flushes its text unless it was
            /// a cell or inner block of a data row, whose text keeps adding to the row's block.
            /// </summary>
            void Exit()
            {
                Frame frame = _frames.Pop();
                if (frame.Block && !(frame.InDataRow && frame.Node.Name != "tr" && frame.Node.Name != "table"))
                {
                    Flush();
                }
                // Only frames that opened a list pop a list context, which keeps _lists aligned
                // with the open ul and ol elements.
                if (frame.List && _lists.Count > 0)
                {
                    _lists.RemoveAt(_lists.Count - 1);
                }
                // The signature's last block is flushed while _signatureDepth is still raised, so
                // that block is filed in the signature.
                if (frame.Signature)
                {
                    Flush();
                    _signatureDepth--;
                }
                if (_kindDepth > 0 && _frames.Count < _kindDepth)
                {
                    _kind = ReaderBlockKind.Paragraph;
                    _level = 0;
                    _marker = null;
                    _kindDepth = 0;
                }
                // A link that wrote no characters of its own takes its image's alt text. It is
                // written before _link is restored, so the text still carries the link.
                if (frame.Anchor)
                {
                    if (_written == frame.Written && _linkPicture != null)
                    {
                        AppendText(_linkPicture);
                    }
                    _linkPicture = null;
                }
                // Restoring every saved field is what confines an element's style, link, mute and
                // table mode to its own subtree.
                _mute = frame.Mute;
                _style = frame.Style;
                _link = frame.Link;
                _pre = frame.Pre;
                _quoteDepth = frame.QuoteDepth;
                _dataTable = frame.DataTable;
                _inDataRow = frame.InDataRow;
            }

            /// <summary>
            /// Sets the kind of the block being gathered and ties it to the element being entered:
            /// the frame count before that element's push, plus one, is the depth at which the kind
            /// ends.
            /// </summary>
            void StartKind(ReaderBlockKind kind, int level)
            {
                _kind = kind;
                _level = level;
                _marker = null;
                _kindDepth = _frames.Count + 1;
            }

            /// <summary>
            /// List items take their level from the number of open lists, with at least 1 for an
            /// item outside any list. An ordered list numbers from its own counter; example: an ol
            /// with start 3 gives its items 3., 4. and 5.
            /// </summary>
            void StartListItem()
            {
                _kind = ReaderBlockKind.ListItem;
                _level = Math.Max(1, _lists.Count);
                _kindDepth = _frames.Count + 1;
                if (_lists.Count > 0 && _lists[_lists.Count - 1].Ordered)
                {
                    ListContext list = _lists[_lists.Count - 1];
                    _marker = list.Next.ToString() + ".";
                    list.Next++;
                }
                else
                {
                    _marker = "•";
                }
            }

            /// <summary>
            /// Reads a marker run's text, with no-break spaces made plain, and makes the block
            /// being gathered a list item. A label of 2 to 4 characters that starts with a letter
            /// or digit and ends in a dot or parenthesis is kept, such as 1. or a) or iv.; anything
            /// else, such as a bullet glyph, becomes a bullet.
            /// </summary>
            void TakeWordListMarker(HtmlNode node)
            {
                string label = HtmlEntity.DeEntitize(node.InnerText ?? string.Empty).Replace('\u00A0', ' ').Trim();
                _kind = ReaderBlockKind.ListItem;
                if (_level < 1)
                {
                    _level = 1;
                }
                // With no kind already tied to an element, the marker's parent frame bounds the
                // item, so the kind ends when that parent is exited.
                if (_kindDepth == 0)
                {
                    _kindDepth = _frames.Count;
                }
                _marker = label.Length >= 2 && label.Length <= 4 && char.IsLetterOrDigit(label[0]) &&
                          (label[label.Length - 1] == '.' || label[label.Length - 1] == ')')
                    ? label
                    : "•";
            }

            /// <summary>
            /// Counts pictures in the mail's own body, for the count passed into the document.
            /// </summary>
            void CountImage(HtmlNode node)
            {
                // Images in a signature or in earlier messages are not counted, nor
                // tracking pixels.
                if (_inEarlier || _signatureDepth > 0 || _signatureTail || _paragraphIsSignature)
                {
                    return;
                }
                string width = node.GetAttributeValue("width", null);
                string height = node.GetAttributeValue("height", null);
                // A width or height attribute of exactly 0 or 1 marks a tracking pixel; sizes
                // given only in CSS, or written as 1px, are still counted.
                if (width == "1" || width == "0" || height == "1" || height == "0")
                {
                    return;
                }
                _images++;
            }

            /// <summary>
            /// Only these elements take a highlight from a background colour; an mso-highlight
            /// value applies to any element.
            /// </summary>
            static readonly HashSet<string> InlineNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "span", "font", "b", "strong", "i", "em", "u", "a", "mark", "sup", "sub", "small", "big", "code"
            };

            /// <summary>An image inside a link gives the link its alt text, used where the
            /// link wrote no words of its own. An address or a file name is not taken.</summary>
            void NotePictureInLink(HtmlNode node)
            {
                // Only images inside a link that SafeLink accepted are noted.
                if (_link == null)
                {
                    return;
                }
                string alt = node.GetAttributeValue("alt", null);
                if (string.IsNullOrWhiteSpace(alt))
                {
                    return;
                }
                alt = HtmlEntity.DeEntitize(alt).Trim();
                // Alt text must be 2 to LongestLinkWords characters long after decoding, and must
                // not look like an address or an image file name.
                if (alt.Length < 2 || alt.Length > LongestLinkWords || ReaderLinks.LooksLikeAddress(alt))
                {
                    return;
                }
                if (alt.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                    alt.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                    alt.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ||
                    alt.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // The first suitable image in a link wins; later ones are ignored.
                if (_linkPicture == null)
                {
                    _linkPicture = alt;
                }
            }

            /// <summary>
            /// Elements whose content is never read: scripts, embedded objects, form controls, head
            /// parts, media and drawing markup.
            /// </summary>
            static bool IsSkipped(string name)
            {
                switch (name)
                {
                    case "script":
                    case "object":
                    case "iframe":
                    case "canvas":
                    case "select":
                    case "button":
                    case "style":
                    case "title":
                    case "embed":
                    case "video":
                    case "audio":
                    case "input":
                    case "head":
                    case "meta":
                    case "link":
                    case "base":
                    case "area":
                    case "noscript":
                    case "template":
                    case "textarea":
                    case "svg":
                    case "map":
                    case "xml":
                        return true;
                    default:
                        // VML, which is how Outlook draws a round-rectangle button: the
                        // anchor inside it is the real button and is read.
                        return name.Length > 2 && name[1] == ':' && (name[0] == 'v' || name[0] == 'w' || name[0] == 'm');
                }
            }

            /// <summary>
            /// Elements that end one block and start the next; any other element, such as span,
            /// stays inline in the current block.
            /// </summary>
            static bool IsBlock(string name)
            {
                switch (name)
                {
                    case "p": case "div": case "nav": case "pre": case "section": case "article": case "address":
                    case "caption": case "header": case "footer": case "center":
                    case "figure": case "main": case "form": case "aside":
                    case "table": case "tbody": case "thead": case "tfoot": case "tr": case "td": case "dd": case "th":
                    case "ul": case "ol": case "dl": case "li": case "dt":
                    case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    case "blockquote": case "figcaption": case "fieldset":
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Judges from at most eight rows whether a table holds data rather than layout. A row
            /// is wide when it has two or more cells and none of them is over 700 characters of
            /// markup. The table is data when at least two rows are wide and wide rows make up at
            /// least 60 percent; example: 5 rows with 3 wide gives 30 &gt;= 30, data, while 2 wide
            /// gives 20 &lt; 30, layout.
            /// </summary>
            static bool LooksLikeData(HtmlNode table)
            {
                int rows = 0;
                int wide = 0;
                foreach (HtmlNode row in Rows(table))
                {
                    if (++rows > 8)
                    {
                        break;
                    }
                    int cells = 0;
                    bool small = true;
                    foreach (HtmlNode cell in row.ChildNodes)
                    {
                        if (cell.NodeType == HtmlNodeType.Element && (cell.Name == "td" || cell.Name == "th"))
                        {
                            cells++;
                            if (cell.OuterLength > 700)
                            {
                                small = false;
                            }
                        }
                    }
                    if (cells >= 2 && small)
                    {
                        wide++;
                    }
                }
                return wide >= 2 && wide * 10 >= rows * 6;
            }

            /// <summary>
            /// Yields direct rows and rows inside tbody, thead or tfoot, in document order; rows of
            /// nested tables are not included.
            /// </summary>
            static IEnumerable<HtmlNode> Rows(HtmlNode table)
            {
                foreach (HtmlNode child in table.ChildNodes)
                {
                    if (child.NodeType != HtmlNodeType.Element)
                    {
                        continue;
                    }
                    if (child.Name == "tr")
                    {
                        yield return child;
                    }
                    else if (child.Name == "tbody" || child.Name == "thead" || child.Name == "tfoot")
                    {
                        foreach (HtmlNode row in child.ChildNodes)
                        {
                            if (row.NodeType == HtmlNodeType.Element && row.Name == "tr")
                            {
                                yield return row;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Strips every leading x_ prefix, ignoring case; null stays null.
            /// </summary>
            static string Unprefixed(string value)
            {
                while (value != null && value.StartsWith("x_", StringComparison.OrdinalIgnoreCase))
                {
                    value = value.Substring(2);
                }
                return value;
            }

            /// <summary>
            /// Substring match, so the word is found anywhere in the class list, including inside a
            /// longer class name.
            /// </summary>
            static bool ClassHas(string cls, string word)
            {
                return cls != null && cls.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Recognises an element that opens a quoted reply: one of several reply ids, a quote
            /// class name, a blockquote of type cite, or a div whose inline style has a solid top
            /// border in one of two colours.
            /// </summary>
            static bool StartsQuotedMessage(string name, string id, string cls, HtmlNode node, StyleInfo style)
            {
                if (id != null)
                {
                    if (string.Equals(id, "divRplyFwdMsg", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (string.Equals(id, "appendonsend", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (id.StartsWith("OLK_SRC_BODY_SECTION", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                if (ClassHas(cls, "gmail_quote") || ClassHas(cls, "gmail_attr") || ClassHas(cls, "yahoo_quoted") || ClassHas(cls, "moz-cite-prefix") || ClassHas(cls, "protonmail_quote"))
                {
                    return true;
                }
                if (name == "blockquote")
                {
                    string type = node.GetAttributeValue("type", null);
                    if (type != null && string.Equals(type, "cite", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return name == "div" && style.ReplyHeaderRule;
            }

            /// <summary>
            /// Recognises a signature container by an id compared whole, ignoring case, or by a
            /// class substring.
            /// </summary>
            static bool IsSignature(string id, string cls)
            {
                if (id != null)
                {
                    if (string.Equals(id, "Signature", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(id, "ms-outlook-mobile-signature", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return ClassHas(cls, "gmail_signature") || ClassHas(cls, "moz-signature") || ClassHas(cls, "protonmail_signature_block");
            }

            /// <summary>
            /// Marks where quoted earlier messages begin and moves filing to _earlier. Inside
            /// earlier messages it only counts another message, unless fewer than two blocks
            /// separate it from the last boundary, as when a reply container and its From: header
            /// both signal the same message.
            /// </summary>
            void Join()
            {
                Flush();
                // Begins a quoted appendix. Two joins with fewer than two blocks between
                // them are one boundary, not two.
                bool back_to_back = TotalBlocks - _blocksAtLastJoin < 2;
                _blocksAtLastJoin = TotalBlocks;
                if (_inEarlier)
                {
                    if (!back_to_back)
                    {
                        _earlierMessages++;
                    }
                    return;
                }
                if (_body.Count == 0)
                {
                    // Nothing above it: what follows reads as the body.
                    _signatureTail = false;
                    return;
                }
                // The last block filed, in the body or the signature, is tested for an attribution
                // line. Example: a body ending "On Monday, the team wrote:" loses that block, and
                // it opens the earlier messages as a QuotedHeader.
                List<ReaderBlock> from = _lastFiled != null && _lastFiled.Count > 0 ? _lastFiled : _body;
                if (EmailReader.IsWroteLine(from[from.Count - 1].PlainText))
                {
                    ReaderBlock wrote = from[from.Count - 1];
                    from.RemoveAt(from.Count - 1);
                    // When that line was the body's only block, removing it would leave the body
                    // empty, so it goes back as the body and filing does not switch.
                    if (_body.Count == 0)
                    {
                        _signatureTail = false;
                        _body.Add(wrote);
                        return;
                    }
                    _earlier.Add(new ReaderBlock(ReaderBlockKind.QuotedHeader, wrote.Runs, 0, null, wrote.QuoteDepth));
                }
                // From here every block is filed in earlier messages, with the count starting at
                // one.
                _inEarlier = true;
                _earlierMessages = 1;
            }

            /// <summary>
            /// Collapses whitespace into one pending space and writes every other character through
            /// Put. Muted text is dropped whole, and preformatted text keeps its spacing.
            /// </summary>
            void AppendText(string raw)
            {
                if (string.IsNullOrEmpty(raw) || _mute)
                {
                    return;
                }
                // Entities are decoded only when an ampersand is present.
                string text = raw.IndexOf('&') >= 0 ? HtmlEntity.DeEntitize(raw) : raw;
                if (_pre)
                {
                    AppendPreformatted(text);
                    return;
                }
                foreach (char c in text)
                {
                    if (c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\uFEFF' || c == '\u00AD' || c == '\u2060' || c == '\u034F')
                    {
                        // Zero-width and format characters are dropped rather than spaced.
                        continue;
                    }
                    // No-break spaces collapse together with ordinary whitespace, so a run of them
                    // becomes a single space.
                    if (c == '\u00A0' || char.IsWhiteSpace(c))
                    {
                        _pendingSpace = true;
                    }
                    else
                    {
                        Put(c);
                    }
                }
            }

            /// <summary>
            /// Keeps spacing as written: each newline becomes a line-break run, tabs become single
            /// spaces and carriage returns are dropped. Whitespace alone does not count as text, so
            /// a blank pre block is discarded on flush.
            /// </summary>
            void AppendPreformatted(string text)
            {
                foreach (char c in text)
                {
                    if (c == '\r')
                    {
                        continue;
                    }
                    if (c == '\n')
                    {
                        CommitRun();
                        _runs.Add(new ReaderRun("\n", ReaderStyle.None, null));
                        _lineStart = true;
                    }
                    else
                    {
                        EnsureRun();
                        _run.Append(c == '\t' ? ' ' : c);
                        if (!char.IsWhiteSpace(c))
                        {
                            _hasText = true;
                        }
                        _lineStart = false;
                    }
                }
                // Preformatted newlines are not counted as trailing breaks, so blank lines inside
                // a pre block never end the paragraph.
                _trailingBreaks = 0;
            }

            void Put(char c)
            {
                // A pending space between two runs goes with the lighter of them, so a
                // link does not take the space before it.
                if (_pendingSpace && !_lineStart)
                {
                    // When the style or link changes, the space goes at the end of the current run
                    // if the new run weighs at least as much, or else at the start of the new run.
                    // Example: plain text followed by a link weighs 0 against 8, so the space ends
                    // the plain run and the link starts at its first letter.
                    if (_run.Length > 0 && (_runStyle != _style || !ReferenceEquals(_runLink, _link)) && Weight(_style, _link) >= Weight(_runStyle, _runLink))
                    {
                        _run.Append(' ');
                        EnsureRun();
                    }
                    else
                    {
                        EnsureRun();
                        _run.Append(' ');
                    }
                }
                else
                {
                    EnsureRun();
                }
                _run.Append(c);
                // _written counts only visible characters, which is how Exit knows that an anchor
                // wrote nothing.
                _written++;
                _pendingSpace = false;
                _lineStart = false;
                _trailingBreaks = 0;
                _hasText = true;
            }

            /// <summary>
            /// A link weighs 8 and each style flag 1, with set bits counted by clearing the lowest
            /// one each turn; bold plus italic without a link weighs 2.
            /// </summary>
            static int Weight(ReaderStyle style, string link)
            {
                int weight = link != null ? 8 : 0;
                for (int bits = (int)style; bits != 0; bits &= bits - 1)
                {
                    weight++;
                }
                return weight;
            }

            /// <summary>
            /// Commits the current run when the style changed or the link is a different string
            /// instance; an empty builder then takes the current style and link for the run about
            /// to start.
            /// </summary>
            void EnsureRun()
            {
                if (_run.Length > 0 && (_runStyle != _style || !ReferenceEquals(_runLink, _link)))
                {
                    CommitRun();
                }
                if (_run.Length == 0)
                {
                    _runStyle = _style;
                    _runLink = _link;
                }
            }

            /// <summary>
            /// A link run's text is passed through ReaderLinks.Label with its address before it is
            /// stored; the builder is then cleared for the next run.
            /// </summary>
            void CommitRun()
            {
                if (_run.Length == 0)
                {
                    return;
                }
                string text = _run.ToString();
                if (_runLink != null)
                {
                    text = ReaderLinks.Label(text, _runLink);
                }
                _runs.Add(new ReaderRun(text, _runStyle, _runLink));
                _run.Clear();
            }

            /// <summary>
            /// In a data row a break becomes only a space, which keeps the row on one line.
            /// </summary>
            void AppendLineBreak()
            {
                if (_inDataRow)
                {
                    _pendingSpace = true;
                    return;
                }
                if (!_hasText)
                {
                    // A line break before any text carries nothing.
                    return;
                }
                if (_trailingBreaks >= 1 && !_pre)
                {
                    // An empty line between paragraphs comes through as two breaks;
                    // the second ends the paragraph.
                    Flush();
                    return;
                }
                // A single break becomes a line-break run, and the pending space is dropped so the
                // next line does not start with one.
                CommitRun();
                _runs.Add(new ReaderRun("\n", ReaderStyle.None, null));
                _trailingBreaks++;
                _lineStart = true;
                _pendingSpace = false;
            }

            /// <summary>
            /// Cells are separated by a tab run, and the next cell's text starts without a leading
            /// space.
            /// </summary>
            void AppendCellBreak()
            {
                CommitRun();
                _runs.Add(new ReaderRun("\t", ReaderStyle.None, null));
                _lineStart = true;
                _pendingSpace = false;
            }

            /// <summary>
            /// Ends the block being gathered. The line state is captured and reset first, so the
            /// next block starts clean even when this one is discarded. A block with no visible
            /// text is dropped and keeps its kind, level and marker for the text still to come.
            /// </summary>
            void Flush()
            {
                CommitRun();
                bool has_text = _hasText;
                // Text gathered in a pre element becomes Preformatted unless a heading, list item
                // or other kind is active.
                ReaderBlockKind kind = _pre && _kind == ReaderBlockKind.Paragraph ? ReaderBlockKind.Preformatted : _kind;
                int level = _level;
                string marker = _marker;
                bool is_signature = _paragraphIsSignature;

                _lineStart = true;
                _pendingSpace = false;
                _trailingBreaks = 0;
                _hasText = false;
                _paragraphIsSignature = false;

                if (!has_text)
                {
                    _runs.Clear();
                    return;
                }

                _kind = ReaderBlockKind.Paragraph;
                _level = 0;
                _marker = null;

                // Trailing line and cell breaks are removed, so a block never ends on an empty
                // line.
                while (_runs.Count > 0 && (_runs[_runs.Count - 1].IsLineBreak || _runs[_runs.Count - 1].IsCellBreak))
                {
                    _runs.RemoveAt(_runs.Count - 1);
                }

                ReaderBlock block = new ReaderBlock(kind, _runs.ToArray(), level, marker, _quoteDepth);
                _runs.Clear();

                // Table rows are never tested as quoted headers or signature openers.
                if (block.Kind != ReaderBlockKind.TableRow)
                {
                    string plain = block.PlainText;
                    if (EmailReader.IsQuotedHeader(plain))
                    {
                        // The header of a quoted message, "From: x Sent: x".
                        if (!_inEarlier)
                        {
                            // Join runs before this header block is filed, so the header becomes
                            // the first block of the earlier messages; when the body is still
                            // empty, Join leaves filing in the body and the header goes there.
                            Join();
                        }
                        block = new ReaderBlock(ReaderBlockKind.QuotedHeader, block.Runs, 0, null, block.QuoteDepth);
                    }
                    else if (_inEarlier)
                    {
                        // An "X wrote:" line inside earlier messages reads as a header.
                        if (EmailReader.IsWroteLine(plain))
                        {
                            block = new ReaderBlock(ReaderBlockKind.QuotedHeader, block.Runs, 0, null, block.QuoteDepth);
                        }
                    }
                    else if (!_signatureTail && EmailReader.StartsSignature(plain))
                    {
                        _signatureTail = true;
                    }
                }
                if (is_signature && !_inEarlier)
                {
                    _signatureTail = true;
                }

                Add(block);
            }

            /// <summary>
            /// Once MaxBlocks blocks are filed, the block is dropped and _full stops both Walk and
            /// ReadPlainText. Otherwise earlier messages take priority, then the signature, then
            /// the body.
            /// </summary>
            void Add(ReaderBlock block)
            {
                if (TotalBlocks >= EmailReader.MaxBlocks)
                {
                    _full = true;
                    return;
                }
                _lastFiled = _inEarlier ? _earlier : (_signatureDepth > 0 || _signatureTail ? _signature : _body);
                _lastFiled.Add(block);
            }

            /// <summary>
            /// Reads plain text line by line into the same kinds of blocks that HTML produces.
            /// Leading quote marks set a line's depth, and the first quoted line joins earlier
            /// messages unless the body is still empty, in which case all quoted lines are read as
            /// the body. Blank lines end paragraphs, and other lines join the open paragraph with a
            /// space after a line of 60 characters or more, or with a line break after a shorter
            /// one.
            /// </summary>
            public void ReadPlainText(string text, bool converted)
            {
                int iteration = 0;
                int previous = 0;       // the length of the line before
                bool continued = false; // a line of this paragraph came before
                bool quoteIsBody = false; // a quote with nothing above it reads as the body
                var pieces = new List<KeyValuePair<string, string>>();
                // CRLF and lone CR endings are both turned into LF before splitting.
                foreach (string raw in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
                {
                    if ((++iteration & 255) == 0)
                    {
                        _cancel.ThrowIfCancellationRequested();
                    }
                    if (_full)
                    {
                        break;
                    }
                    string line = raw.TrimEnd();
                    int depth = 0;
                    int k = 0;
                    // Quote marks may stand apart: "> > x" is two levels deep.
                    for (; k < line.Length; k++)
                    {
                        if (line[k] == '>')
                        {
                            depth++;
                        }
                        else if (line[k] == ' ' && depth > 0 && k + 1 < line.Length && line[k + 1] == '>')
                        {
                            // between them only
                        }
                        else
                        {
                            break;
                        }
                    }
                    // Example: "> > hi" counts a depth of 2, k stops at the space before h, and
                    // the line becomes "hi".
                    if (depth > 0)
                    {
                        // The first quoted line calls Join once. If the body was empty, Join does
                        // not switch, quoteIsBody becomes true, and no later quoted line joins.
                        if (!_inEarlier && !quoteIsBody)
                        {
                            Join();
                            continued = false;
                            quoteIsBody = !_inEarlier;
                        }
                        line = line.Substring(k).TrimStart();
                    }
                    // A blank line, or one holding only quote marks, ends the paragraph.
                    if (line.Length == 0)
                    {
                        Flush();
                        continued = false;
                        continue;
                    }
                    SplitPlainLine(line, converted, pieces);
                    // A converted line holding only a bracketed address gives no pieces and is
                    // skipped, which leaves the paragraph open.
                    if (pieces.Count == 0)
                    {
                        continue;
                    }
                    if (continued)
                    {
                        if (previous >= 60)
                        {
                            // After a long line the sender's wrap continues it.
                            _pendingSpace = true;
                        }
                        else
                        {
                            AppendLineBreak();
                        }
                    }
                    // In earlier messages the first quote level is the quoted message itself, so
                    // depth 1 gives quote depth 0; lines filed in the body are never indented.
                    _quoteDepth = _inEarlier ? Math.Max(0, depth - 1) : 0;
                    foreach (KeyValuePair<string, string> piece in pieces)
                    {
                        // Each piece is written under its own link or none, and the previous link
                        // is restored afterwards.
                        string was = _link;
                        _link = piece.Value;
                        AppendText(piece.Key);
                        _link = was;
                    }
                    previous = line.Length;
                    continued = true;
                }
            }

            static void SplitPlainLine(string line, bool converted, List<KeyValuePair<string, string>> pieces)
            {
                pieces.Clear();
                // A bracketed address after words makes those words its link text.
                int at = 0;
                foreach (Match match in UrlPattern.Matches(line))
                {
                    string u = match.Value;
                    // An address counts as bracketed only with '<' right before it and '>' right
                    // after it; an unbracketed one loses the trailing sentence punctuation that
                    // the regex included.
                    bool bracketed = match.Index > 0 && line[match.Index - 1] == '<' &&
                                     match.Index + u.Length < line.Length && line[match.Index + u.Length] == '>';
                    if (!bracketed)
                    {
                        u = u.TrimEnd('.', ',', ';', ':', ')', ']', '!', '?', '\'');
                    }
                    string safe = EmailReader.SafeLink(u);
                    int start = bracketed ? match.Index - 1 : match.Index;
                    int end = bracketed ? match.Index + u.Length + 1 : match.Index + u.Length;
                    string before = start > at ? line.Substring(at, start - at) : string.Empty;
                    // A bare address, or a bracketed one that SafeLink refuses, keeps the text
                    // before it as plain text and stands as a piece of its own, with a null link
                    // when refused; a bracketed one drops its angle brackets.
                    if (!bracketed || safe == null)
                    {
                        if (before.Length > 0)
                        {
                            pieces.Add(new KeyValuePair<string, string>(before, null));
                        }
                        pieces.Add(new KeyValuePair<string, string>(u, safe));
                        at = end;
                        continue;
                    }
                    string words = before.Trim();
                    if (words.Length == 0)
                    {
                        // A bracketed address with no words before it stands as itself,
                        // except in converted text, where it is dropped.
                        if (!converted)
                        {
                            pieces.Add(new KeyValuePair<string, string>(u, safe));
                        }
                        at = end;
                        continue;
                    }
                    // Words the length of a sentence are prose, not a name for the address:
                    // they stay plain and the address follows them.
                    if (words.Length > LongestLinkWords)
                    {
                        pieces.Add(new KeyValuePair<string, string>(before.TrimEnd() + " ", null));
                        pieces.Add(new KeyValuePair<string, string>(u, safe));
                        pieces.Add(new KeyValuePair<string, string>(" ", null));
                        at = end;
                        continue;
                    }
                    // A space separates the linked words from anything already on the line.
                    if (pieces.Count > 0)
                    {
                        pieces.Add(new KeyValuePair<string, string>(" ", null));
                    }
                    pieces.Add(new KeyValuePair<string, string>(words, safe));
                    pieces.Add(new KeyValuePair<string, string>(" ", null));
                    at = end;
                }
                if (at < line.Length)
                {
                    string rest = line.Substring(at);
                    // Trailing text is kept when it has visible characters or follows other
                    // pieces.
                    if (pieces.Count > 0 || rest.Trim().Length > 0)
                    {
                        pieces.Add(new KeyValuePair<string, string>(rest, null));
                    }
                }
                // A line whose pieces are all blank and unlinked yields nothing at all.
                bool kept = false;
                foreach (KeyValuePair<string, string> piece in pieces)
                {
                    if (piece.Value != null || piece.Key.Trim().Length > 0)
                    {
                        kept = true;
                        break;
                    }
                }
                if (!kept)
                {
                    pieces.Clear();
                }
            }

            /// <summary>
            /// Runs only on a non-empty body. The order matters: repeated links are dropped before
            /// links are counted, menus are removed before the footer is split so the halfway point
            /// is taken over the blocks that remain, and facts are marked last on what stays in the
            /// body.
            /// </summary>
            void Tidy()
            {
                if (_body.Count == 0)
                {
                    return;
                }
                DropRepeatedLinks();
                // Bulk mail is decided from distinct link spans in the body alone; example: eight
                // links spread over any number of body blocks make the mail bulk.
                bool bulk = CountLinks(_body) >= LinksInBulkMail;
                _bulk = bulk;
                if (bulk)
                {
                    CollectMenus();
                }
                SplitFooter(bulk);
                MarkFacts(_body);
            }

            /// <summary>
            /// Counts each change to a new non-null link along a block's runs, so a link split into
            /// several styled runs counts once, while the same address in two separate places
            /// counts twice.
            /// </summary>
            static int CountLinks(List<ReaderBlock> blocks)
            {
                int count = 0;
                foreach (ReaderBlock block in blocks)
                {
                    string previous = null;
                    foreach (ReaderRun run in block.Runs)
                    {
                        if (run.Link != null && run.Link != previous)
                        {
                            count++;
                        }
                        previous = run.Link;
                    }
                }
                return count;
            }

            /// <summary>How many links a paragraph or table row holds where it holds
            /// nothing else readable, or 0. <paramref name="menu"/> is false where one
            /// link's words run longer than a menu entry's.</summary>
            static int LinksAlone(ReaderBlock block, out bool menu)
            {
                // Only unquoted paragraphs and table rows qualify. Any letter or digit outside a
                // link returns 0, while breaks and punctuation between links are allowed.
                // Neighbouring runs with the same address count as one link, and their text
                // lengths add up against LongestMenuLink.
                menu = true;
                if (block.Kind != ReaderBlockKind.Paragraph && block.Kind != ReaderBlockKind.TableRow)
                {
                    return 0;
                }
                if (block.QuoteDepth > 0)
                {
                    return 0;
                }
                int runs = 0;
                int words = 0;
                string open = null;
                foreach (ReaderRun run in block.Runs)
                {
                    if (run.IsLineBreak || run.IsCellBreak)
                    {
                        continue;
                    }
                    if (run.Link == null)
                    {
                        foreach (char c in run.Text)
                        {
                            if (char.IsLetterOrDigit(c))
                            {
                                return 0;
                            }
                        }
                        continue;
                    }
                    if (run.Link != open)
                    {
                        runs++;
                        words = 0;
                    }
                    open = run.Link;
                    words += run.Text.Length;
                    if (words > LongestMenuLink)
                    {
                        menu = false;
                    }
                }
                return runs;
            }

            /// <summary>Drops a single-link block that repeats the one before it.</summary>
            void DropRepeatedLinks()
            {
                // Walks backward so a removal does not shift the pairs still to be checked. Of two
                // neighbouring one-link blocks with the same text, ignoring case, the later one is
                // removed, so three in a row collapse to one.
                for (int i = _body.Count - 1; i > 0; i--)
                {
                    bool menu;
                    if (LinksAlone(_body[i], out menu) != 1 || LinksAlone(_body[i - 1], out menu) != 1)
                    {
                        continue;
                    }
                    if (string.Equals(_body[i].PlainText.Trim(), _body[i - 1].PlainText.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        _body.RemoveAt(i);
                    }
                }
            }

            /// <summary>Removes menu rows from a bulk mail's body and gathers their links:
            /// rows of two or more short links, and runs of three or more single-link rows.
            /// Only where the body keeps words of its own beside them.</summary>
            void CollectMenus()
            {
                // Sorts blocks in order into what stays and what is stripped. A block of two or
                // more short links is stripped; a run of single short-link blocks is stripped when
                // it is at least three long and is kept in place otherwise; everything else stays.
                var body = new List<ReaderBlock>(_body.Count);
                var strip = new List<ReaderBlock>();
                int n = _body.Count;
                int i = 0;
                while (i < n)
                {
                    bool menu;
                    int links = LinksAlone(_body[i], out menu);
                    if (links >= 2 && menu)
                    {
                        strip.Add(_body[i]);
                        i++;
                        continue;
                    }
                    if (links == 1 && menu)
                    {
                        int end = i + 1;
                        while (end < n && LinksAlone(_body[end], out menu) == 1 && menu)
                        {
                            end++;
                        }
                        (end - i >= 3 ? strip : body).AddRange(_body.GetRange(i, end - i));
                        i = end;
                        continue;
                    }
                    body.Add(_body[i]);
                    i++;
                }
                if (strip.Count == 0)
                {
                    return;
                }
                // When only links and rules would remain, the body is left as it was, so a mail
                // made only of links keeps them.
                bool prose = false;
                foreach (ReaderBlock block in body)
                {
                    bool alone;
                    if (block.Kind != ReaderBlockKind.Rule && LinksAlone(block, out alone) == 0)
                    {
                        prose = true;
                        break;
                    }
                }
                if (!prose)
                {
                    return;
                }
                // Links from stripped blocks are gathered in order, one per destination compared
                // ignoring case, each under the text of its span of same-address runs.
                HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ReaderBlock block in strip)
                {
                    string open = null;
                    StringBuilder words = new StringBuilder();
                    foreach (ReaderRun run in block.Runs)
                    {
                        if (run.Link != open)
                        {
                            TakeLink(words, open, known);
                            open = run.Link;
                        }
                        if (open != null)
                        {
                            words.Append(run.Text);
                        }
                    }
                    TakeLink(words, open, known);
                }
                _body.Clear();
                _body.AddRange(body);
            }

            /// <summary>Files a gathered link once per destination, under the words it had.</summary>
            void TakeLink(StringBuilder words, string link, HashSet<string> seen)
            {
                // The words buffer is cleared before any check, so the next span always starts
                // fresh; empty text or a null link files nothing.
                string text = words.ToString().Trim();
                words.Clear();
                if (link == null || text.Length == 0)
                {
                    return;
                }
                // Only the first link to each destination is filed.
                if (!seen.Add(ReaderLinks.Destination(link)))
                {
                    return;
                }
                _links.Add(new ReaderLink(text, link));
            }

            /// <summary>
            /// Prefers a gathered menu link, then any link run in the footer, then one in the body;
            /// the signature and earlier messages are not searched.
            /// </summary>
            string FindUnsubscribeLink()
            {
                foreach (ReaderLink link in _links)
                {
                    if (IsUnsubscribe(link.Text, link.Link))
                    {
                        return link.Link;
                    }
                }
                foreach (List<ReaderBlock> section in new[] { _footer, _body })
                {
                    foreach (ReaderBlock block in section)
                    {
                        foreach (ReaderRun run in block.Runs)
                        {
                            if (run.Link != null && IsUnsubscribe(run.Text, run.Link))
                            {
                                return run.Link;
                            }
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Matches on the link's words or on its destination. Null text is checked by
            /// destination only, and a null destination counts as empty.
            /// </summary>
            static bool IsUnsubscribe(string text, string link)
            {
                if (text != null && text.IndexOf("unsubscribe", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                string target = ReaderLinks.Destination(link) ?? string.Empty;
                return target.IndexOf("unsubscribe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       target.IndexOf("opt-out", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       target.IndexOf("optout", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>Two or more "label: value" lines in a row read as facts; a single
            /// one stays a paragraph.</summary>
            static void MarkFacts(List<ReaderBlock> blocks)
            {
                // Finds runs of consecutive fact-shaped blocks and converts them only when there
                // are two or more. Example: Date: Monday followed by Place: Hall B become two Fact
                // blocks, while a lone Note: see below stays a paragraph.
                int i = 0;
                while (i < blocks.Count)
                {
                    int end = i;
                    while (end < blocks.Count && FactColon(blocks[end]) > 0)
                    {
                        end++;
                    }
                    if (end - i >= 2)
                    {
                        for (int k = i; k < end; k++)
                        {
                            blocks[k] = AsFact(blocks[k], FactColon(blocks[k]));
                        }
                    }
                    // Math.Max keeps the scan moving when the block at i is not a fact.
                    i = Math.Max(end, i + 1);
                }
            }

            /// <summary>The colon where a short one-line paragraph sets a value against a
            /// label of at most four words, or 0.</summary>
            static int FactColon(ReaderBlock block)
            {
                // The block must be a single-line, unquoted paragraph of 4 to 130 characters
                // starting with a letter, and the first colon must fall at index 1 to 30 and be
                // followed by a space and a non-empty value. Example: "Room: 4B" gives 4, while
                // "Well, yes: no" has a comma before its colon and gives 0.
                if (block.Kind != ReaderBlockKind.Paragraph || block.QuoteDepth > 0)
                {
                    return 0;
                }
                foreach (ReaderRun r in block.Runs)
                {
                    if (r.IsLineBreak || r.IsCellBreak)
                    {
                        return 0;
                    }
                }
                string text = block.PlainText;
                if (text.Length < 4 || text.Length > 130)
                {
                    return 0;
                }
                int colon = text.IndexOf(':');
                if (colon < 1 || colon > 30 || colon + 1 >= text.Length || text[colon + 1] != ' ')
                {
                    return 0;
                }
                if (!char.IsLetter(text[0]))
                {
                    return 0;
                }
                // Words are counted by spaces before the colon, so a label may hold at most three
                // spaces.
                int words = 1;
                for (int i = 0; i < colon; i++)
                {
                    char c = text[i];
                    if (c == ' ')
                    {
                        words++;
                        continue;
                    }
                    if (c == '.' || c == '?' || c == '!' || c == ',')
                    {
                        return 0; // prose
                    }
                }
                if (words > 4 || text.Substring(colon + 1).Trim().Length == 0)
                {
                    return 0;
                }
                return colon;
            }

            /// <summary>Sets the label apart from its value with a tab in place of the
            /// colon. Where the value does not follow in the same run, the next run with
            /// text carries it.</summary>
            static ReaderBlock AsFact(ReaderBlock block, int colon)
            {
                // The colon is located by counting characters over the runs' text. Runs ending
                // before it are copied, the run holding it is split into label and value with a
                // tab run between them, and later runs are copied; the fact has level 0, no marker
                // and quote depth 0.
                var runs = new List<ReaderRun>(block.Runs.Count + 2);
                int consumed = 0;
                bool after = false;
                bool getaway = false; // the value is still to come
                foreach (var run in block.Runs)
                {
                    if (after)
                    {
                        if (getaway)
                        {
                            // Leading spaces of the runs after the colon are dropped, and a run of
                            // only spaces is skipped while the next one is tried.
                            string rest = run.Text.TrimStart();
                            if (rest.Length > 0)
                            {
                                runs.Add(new ReaderRun(rest, run.Style, run.Link));
                                getaway = false;
                            }
                            continue;
                        }
                        runs.Add(run);
                        continue;
                    }
                    int end = consumed + run.Text.Length;
                    if (colon >= end)
                    {
                        runs.Add(run);
                        consumed = end;
                        continue;
                    }
                    string before = run.Text.Substring(0, colon - consumed);
                    string value = run.Text.Substring(colon - consumed + 1).TrimStart();
                    if (before.Length > 0)
                    {
                        runs.Add(new ReaderRun(before, run.Style, run.Link));
                    }
                    runs.Add(new ReaderRun("\t", ReaderStyle.None, null));
                    if (value.Length > 0)
                    {
                        runs.Add(new ReaderRun(value, run.Style, run.Link));
                    }
                    else
                    {
                        getaway = true;
                    }
                    after = true;
                }
                return new ReaderBlock(ReaderBlockKind.Fact, runs, 0, null, 0);
            }

            /// <summary>Moves everything from the first small-print block in the body's
            /// second half into the footer.</summary>
            void SplitFooter(bool bulk)
            {
                // The search starts at the middle of the body, so small print in the first half
                // stays put. Example: with 10 blocks it covers indexes 5 to 9, and the block found
                // moves together with everything after it; the first block is never moved.
                int n = _body.Count;
                for (int i = Math.Max(1, n / 2); i < n; i++)
                {
                    ReaderBlock block = _body[i];
                    // Rules and quoted blocks never start the footer, but they are moved with it
                    // when they follow the block that does.
                    if (block.Kind == ReaderBlockKind.Rule || block.QuoteDepth > 0)
                    {
                        continue;
                    }
                    string text = block.PlainText;
                    if (SaysAny(text, SmallPrint) || (bulk && SaysAny(text, SmallPrintInBulkMail)))
                    {
                        _footer.AddRange(_body.GetRange(i, n - i));
                        _body.RemoveRange(i, n - i);
                        return;
                    }
                }
            }

            /// <summary>
            /// Case-insensitive substring test, so a phrase also matches inside a longer word.
            /// </summary>
            static bool SaysAny(string text, string[] phrases)
            {
                foreach (string phrase in phrases)
                {
                    if (text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>Reads what the reading needs from an element's inline style.</summary>
            static StyleInfo StyleOf(HtmlNode node, bool lenient)
            {
                // Without a style attribute every flag stays false and FontSize is not consulted,
                // so NoSize and Sized are both false.
                StyleInfo info = new StyleInfo();
                string inline = node.GetAttributeValue("style", null);
                if (string.IsNullOrEmpty(inline))
                {
                    return info;
                }
                // Whitespace is removed and letters lowered so declarations can be matched as
                // fixed strings; "Display : None" becomes display:none.
                StringBuilder cleaned = new StringBuilder(inline.Length);
                foreach (char c in inline)
                {
                    if (!char.IsWhiteSpace(c))
                    {
                        cleaned.Append(char.ToLowerInvariant(c));
                    }
                }
                string style = cleaned.ToString();

                // A zero max-height hides only together with hidden overflow.
                info.Hidden = style.Contains("display:none") ||
                              style.Contains("max-height:0") && style.Contains("overflow:hidden") ||
                              !lenient && (style.Contains("visibility:hidden") || IsZero(style, "opacity:"));
                // FontSize gives 0 for a zero size, 1 for any other and -1 when none is declared,
                // so an element without font-size is neither NoSize nor Sized and leaves the mute
                // as it was.
                int size = FontSize(style);
                info.NoSize = size == 0;
                info.Sized = size > 0;
                // These properties mark a list counter run, a signature bookmark and, with the two
                // border colours, a reply header.
                info.ListMarker = style.Contains("mso-list:ignore");
                info.SignatureBookmark = style.Contains("mso-bookmark:_mailautosig");
                info.ReplyHeaderRule = style.Contains("border-top:solid#e1e1e1") ||
                                       style.Contains("border-top:solid#b5c4df");

                // Numeric weights are matched by their first digit, so values from 600 to 900 read
                // as bold.
                if (style.Contains("font-weight:bold") || style.Contains("font-weight:6") || style.Contains("font-weight:7") || style.Contains("font-weight:8") || style.Contains("font-weight:9"))
                {
                    info.Inline |= ReaderStyle.Bold;
                }
                if (style.Contains("font-style:italic"))
                {
                    info.Inline |= ReaderStyle.Italic;
                }
                // Any line-through value, such as text-decoration:line-through, strikes the text.
                if (style.Contains("line-through"))
                {
                    info.Inline |= ReaderStyle.Strike;
                }
                // A highlight of white or none is no highlight.
                if (style.Contains("mso-highlight:") && !style.Contains("mso-highlight:white") && !style.Contains("mso-highlight:none"))
                {
                    info.Inline |= ReaderStyle.Highlight;
                }
                else if (InlineNames.Contains(node.Name) && IsHighlight(style))
                {
                    info.Inline |= ReaderStyle.Highlight;
                }
                return info;
            }

            /// <summary>True where inline style paints a background behind its words.</summary>
            internal static bool IsHighlight(string style)
            {
                // Looks for background-color: or background: starting a declaration, at index 0 or
                // after ';' or a quote, and only the first such declaration decides.
                foreach (string wrote in new string[] { "background-color:", "background:" })
                {
                    int at = style.IndexOf(wrote, StringComparison.Ordinal);
                    // An occurrence inside a longer property, such as one preceded by a dash, is
                    // skipped in favour of the next one.
                    while (at >= 0 && at > 0 && style[at - 1] != ';' && style[at - 1] != '"')
                    {
                        at = style.IndexOf(wrote, at + wrote.Length, StringComparison.Ordinal);
                    }
                    if (at < 0)
                    {
                        continue;
                    }
                    int end = style.IndexOf(';', at);
                    string value = (end < 0 ? style.Substring(at + wrote.Length) : style.Substring(at + wrote.Length, end - at - wrote.Length)).Trim();
                    if (value.Length == 0)
                    {
                        continue;
                    }
                    // Only the leading colour of the value is tested: a hex code, an rgb or rgba
                    // call, or a word. So "yellow url(x)" tests yellow.
                    string word = System.Text.RegularExpressions.Regex.Match(value, @"^(#[0-9a-f]{6}|#[0-9a-f]{3}|rgba?\([^)]*\)|[a-z]+)").Value;
                    string hex = MailComposeHtml.ColorOf(word);
                    if (hex != null)
                    {
                        // The colour is read channel by channel and highlights unless all three
                        // are 240 or more. Example: #ffff00 gives 255, 255 and 0, so it
                        // highlights.
                        int r = Convert.ToInt32(hex.Substring(1, 2), 16);
                        int g = Convert.ToInt32(hex.Substring(3, 2), 16);
                        int b = Convert.ToInt32(hex.Substring(5, 2), 16);
                        // White and near-white are no highlight.
                        return r < 240 || g < 240 || b < 240;
                    }
                    // A word that ColorOf does not resolve still highlights when it starts with a
                    // letter and is not one of these no-paint keywords; a value starting with
                    // anything else counts as no highlight.
                    return word.Length > 0 && char.IsLetter(word[0]) && word != "white" && word != "transparent" &&
                           word != "none" && word != "inherit" && word != "initial" && word != "unset" && word != "window" &&
                           !word.StartsWith("url", StringComparison.Ordinal);
                }
                return false;
            }

            /// <summary>
            /// Returns -1 when no font-size declaration begins at index 0 or after ';', 0 for a
            /// zero value and 1 otherwise. Example: font-size:0px and font-size:0 give 0, while
            /// font-size:0.5em and font-size:12px give 1.
            /// </summary>
            static int FontSize(string style)
            {
                int at = 0;
                while (at >= 0)
                {
                    at = style.IndexOf("font-size:", at, StringComparison.Ordinal);
                    if (at < 0)
                    {
                        break;
                    }
                    int value = at + "font-size:".Length;
                    // Only where the property begins a declaration.
                    if (at > 0 && style[at - 1] != ';')
                    {
                        at = value;
                        continue;
                    }
                    if (value >= style.Length || style[value] != '0')
                    {
                        return 1;
                    }
                    // A zero followed by a unit or by nothing is no size; "0.5" is a size.
                    int after = value + 1;
                    if (after >= style.Length)
                    {
                        return 0;
                    }
                    char next = style[after];
                    return next == '.' || char.IsDigit(next) ? 1 : 0;
                }
                return -1;
            }

            /// <summary>True where the property's value is a plain zero, not "0.5" or "05".</summary>
            static bool IsZero(string style, string property)
            {
                // Only the first occurrence of the property is checked. Example:
                // opacity:0;color:red gives true, and opacity:0.4 gives false.
                int at = style.IndexOf(property, StringComparison.Ordinal);
                if (at < 0)
                {
                    return false;
                }
                int value = at + property.Length;
                if (value >= style.Length || style[value] != '0')
                {
                    return false;
                }
                int after = value + 1;
                if (after >= style.Length)
                {
                    return true;
                }
                char next = style[after];
                return next != '.' && !char.IsDigit(next);
            }

            /// <summary>
            /// Flags StyleOf reads from one element's inline style; Inline holds the style flags it
            /// adds to that element's text.
            /// </summary>
            struct StyleInfo
            {
                public bool Hidden;
                public bool NoSize;
                public bool Sized;
                public bool ListMarker;
                public bool SignatureBookmark;
                public bool ReplyHeaderRule;
                public ReaderStyle Inline;
            }

            /// <summary>
            /// A class rather than a struct, so the Next++ in StartListItem updates the counter
            /// stored in _lists.
            /// </summary>
            sealed class ListContext
            {
                public bool Ordered;
                public int Next = 1;
            }

            /// <summary>
            /// Saved once per entered element and copied by value, so changing the live fields
            /// never alters a saved frame. Block, List, Signature and Anchor record what Exit must
            /// undo, and the other fields hold the values it restores.
            /// </summary>
            struct Frame
            {
                public HtmlNode Node;
                public ReaderStyle Style;
                public string Link;
                public bool Pre;
                public int QuoteDepth;
                public bool DataTable;
                public bool InDataRow;
                public bool Block;
                public bool List;
                public bool Signature;
                public bool Mute;
                public bool Anchor;

                /// <summary>Characters written at entry, to tell whether the link wrote any.</summary>
                public int Written;
            }
        }
    }
}
