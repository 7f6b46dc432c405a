/*
 * Builds the WPF flow documents for a reading pane from a parsed message (ReaderDocument). The
 * body comes first. The signature, extra links, small print and earlier thread messages follow as
 * one-time disclosure paragraphs. Clicking one runs a closure that inserts the hidden blocks where
 * it stood and then removes it. Consecutive table rows and facts are grouped into tables, other
 * blocks and their runs become paragraphs and inlines, and the brushes and decorations they use
 * are frozen statics shared by every document. FitPage is called separately to re-centre the text
 * column when the viewer width or zoom changes. The file also holds two event-argument types: one
 * maps a meeting reply to what to compose, and one reads a mailto: link.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Mail.Reader;

namespace MyPA.Mail
{
    /// <summary>
    /// Turns a read email into a flow document laid out for the reading pane,
    /// with colours chosen to read on the light theme.
    /// </summary>
    internal static class ReaderDocumentRenderer
    {
        /// <summary>
        /// Most body blocks rendered at once, counted after any dropped subject paragraph; with 450
        /// body blocks and none dropped, 300 are shown and a toggle offers the other 150.
        /// </summary>
        private const int FirstBlocks = 300;
        private const double BodySize = 15.0;
        private const double LineHeight = 23.0;
        /// <summary>
        /// Used both as the bottom margin between body paragraphs and as the font size of toggles,
        /// notes, quoted headers and link site names.
        /// </summary>
        private const double ParagraphGap = 12.0;

        // Width the viewer itself takes beside the page.
        private const double ViewportSlack = 18.0;
        /// <summary>
        /// Target width of the text column that FitPage centres; SidePadding is the least side
        /// padding it allows and is also the page's bottom padding.
        /// </summary>
        private const double TextWidth = 554.0;
        private const double SidePadding = 24.0;

        private static readonly FontFamily Text = new FontFamily("Segoe UI");
        private static readonly FontFamily Mono = new FontFamily("Consolas");

        /// <summary>
        /// All brushes are frozen because these statics are shared by every document built; a
        /// frozen Freezable can't be changed and can be used from any thread.
        /// </summary>
        private static readonly Brush Ink = Frozen(31, 35, 40);
        private static readonly Brush Muted = Frozen(107, 116, 128);
        private static readonly Brush LinkInk = Frozen(74, 98, 131);
        private static readonly Brush HighlightInk = Frozen(251, 233, 166);
        /// <summary>Dotted underline used for links.</summary>
        private static readonly TextDecorationCollection LinkUnderline = DottedUnderline(Frozen(143, 161, 186));
        private static readonly Brush Rule = Frozen(224, 228, 234);
        private static readonly Brush QuoteBar = Frozen(208, 215, 222);
        private static readonly Brush CodeFill = Frozen(246, 248, 250);

        /// <summary>
        /// The NavigateUri of every "See it as sent" link; public so outside code can recognise a
        /// click on one by comparing addresses.
        /// </summary>
        public static readonly Uri SeeOriginalUri = new Uri("mypa://reading/original");

        /// <summary>
        /// Dash and gap lengths are multiples of the pen thickness, so with a 1px pen this draws
        /// 1px dots 2.5px apart with round caps, 1.5px from the underline position; the collection
        /// is frozen to be shared like the brushes.
        /// </summary>
        private static TextDecorationCollection DottedUnderline(Brush brush)
        {
            Pen pen = new Pen(brush, 1.0)
            {
                DashStyle = new DashStyle(new double[] { 1.0, 2.5 }, 0.0),
                DashCap = PenLineCap.Round,
            };
            pen.Freeze();
            TextDecorationCollection decorations = new TextDecorationCollection
            {
                new TextDecoration(TextDecorationLocation.Underline, pen, 1.5,
                    TextDecorationUnit.Pixel, TextDecorationUnit.Pixel),
            };
            decorations.Freeze();
            return decorations;
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Settings common to every page. The infinite column width keeps the text in one column
        /// instead of letting the viewer split it. The language comes from the current culture so
        /// that hyphenation and optimal paragraph breaking of justified text follow it.
        /// </summary>
        private static FlowDocument NewDocument()
        {
            return new FlowDocument
            {
                FontFamily = Text,
                FontSize = BodySize,
                Foreground = Ink,
                Background = Brushes.Transparent,
                PagePadding = new Thickness(SidePadding, 18, SidePadding, SidePadding),
                TextAlignment = TextAlignment.Justify,
                IsOptimalParagraphEnabled = true,
                IsHyphenationEnabled = true,
                Language = System.Windows.Markup.XmlLanguage.GetLanguage(
                    System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag),
                ColumnWidth = double.PositiveInfinity,
            };
        }

        /// <summary>
        /// Keeps the text column at a comfortable width by widening the
        /// document's side padding to centre it in the viewer, keeping the
        /// vertical padding as it is.
        /// </summary>
        public static void FitPage(FlowDocument document, double viewerWidth, double zoom)
        {
            // The NaN test is needed because NaN fails the <= comparison and would otherwise pass
            // into the arithmetic.
            if (document == null || viewerWidth <= 0 || double.IsNaN(viewerWidth)) return;

            // Zoom is a percentage: 125 gives a scale of 1.25, and zero or a negative zoom counts
            // as 100.
            double scale = zoom > 0 ? zoom / 100.0 : 1.0;
            // Width in document units. For a 1000px viewer at 125%, this is 800 - 18 = 782, so the
            // padding is (782 - 554) / 2 = 114. A 500px viewer at 100% gives a negative result, so
            // the padding stays at 24.
            double available = viewerWidth / scale - ViewportSlack;

            double padding = Math.Max(SidePadding, (available - TextWidth) / 2);
            Thickness current = document.PagePadding;
            // Changes under half a unit are skipped, so small resizes don't set PagePadding again
            // and force a new layout.
            if (Math.Abs(current.Left - padding) < 0.5) return;
            document.PagePadding = new Thickness(padding, current.Top, padding, current.Bottom);
        }

        /// <summary>
        /// What a message shows while it is still loading: its preview text,
        /// muted, in the same page the message will replace it in. An empty
        /// preview shows nothing at all.
        /// </summary>
        public static FlowDocument Placeholder(string preview)
        {
            FlowDocument document = NewDocument();
            // Whitespace-only and null previews are treated as empty, so the page stays blank.
            if (!string.IsNullOrWhiteSpace(preview))
            {
                document.Blocks.Add(new Paragraph(new Run(preview.Trim()))
                {
                    Foreground = Muted,
                    LineHeight = LineHeight,
                    Margin = new Thickness(0),
                });
            }
            return document;
        }

        /// <summary>
        /// Returns an empty page for a null message. The order of additions fixes the page order:
        /// body, signature, links, small print, earlier messages, then notes. Each toggle is
        /// replaced in place, so that order holds after it is opened.
        /// </summary>
        public static FlowDocument Render(ReaderDocument read, string subject = null)
        {
            FlowDocument document = NewDocument();
            if (read == null) return document;

            BlockCollection blocks = document.Blocks;
            // A message sent by a program gets no bold emphasis.
            bool plain = read.SentByProgram;

            // A first paragraph that only repeats the subject is dropped.
            int first = read.Body.Count > 0 && RepeatsSubject(read.Body[0], subject) ? 1 : 0;

            // True when nothing of the body is left to show. For example, a one-block body that
            // repeats the subject gives first = 1 and Count = 1.
            bool showAll = read.Body.Count <= first;
            // The toggle's label counts the blocks it hides; its closure captures first, so the
            // hidden range starts right after the 300 shown.
            if (read.Body.Count - first > FirstBlocks)
            {
                AddBlocks(blocks, read.Body, first, first + FirstBlocks, plain);
                AddToggle(blocks,
                    "Show the rest of this message (" +
                    (read.Body.Count - first - FirstBlocks) + " more paragraphs)",
                    at => InsertBlocks(blocks, at, read.Body, first + FirstBlocks, read.Body.Count, plain, muted: false));
            }
            else
            {
                AddBlocks(blocks, read.Body, first, read.Body.Count, plain);
            }

            // A message with nothing to show in any part gets a single note instead of toggles;
            // the images case offers a link to the message as sent.
            if (showAll && read.Earlier.Count == 0 && read.Signature.Count == 0
                      && read.Footer.Count == 0 && read.Links.Count == 0)
            {
                blocks.Add(read.ImagesRemoved > 0
                    ? NoteWithOriginal("This message is pictures with no text.")
                    : Note("This message has no text."));
                return document;
            }

            if (read.Signature.Count > 0)
            {
                // With no body on the page, the signature is shown inline so the page isn't just
                // toggles; otherwise it is hidden behind one and muted when opened.
                if (showAll) AddBlocks(blocks, read.Signature, 0, read.Signature.Count, plain);
                else AddToggle(blocks, "Signature", at =>
                    InsertBlocks(blocks, at, read.Signature, 0, read.Signature.Count, plain, muted: true));
            }

            if (read.Links.Count > 0)
            {
                // A single link gets the singular noun: "1 more link", else "3 more links".
                string noun = read.Links.Count == 1 ? "1 more link" : read.Links.Count + " more links";
                AddToggle(blocks, noun, at => InsertLinks(blocks, at, read.Links));
            }

            if (read.Footer.Count > 0)
            {
                AddToggle(blocks, "Small print", at =>
                    InsertBlocks(blocks, at, read.Footer, 0, read.Footer.Count, plain, muted: true));
            }

            if (read.Earlier.Count > 0)
            {
                // The label counts EarlierMessages rather than Earlier.Count, which counts blocks.
                string noun = read.EarlierMessages == 1 ? "1 earlier message in this thread"
                    : read.EarlierMessages + " earlier messages in this thread";
                AddToggle(blocks, noun, at => InsertBlocks(blocks, at, read.Earlier, 0, read.Earlier.Count, plain, muted: false));
            }

            if (read.ImagesRemoved > 0)
                blocks.Add(NoteWithOriginal(read.ImagesRemoved == 1
                    ? "1 picture is not shown."
                    : read.ImagesRemoved + " pictures are not shown."));
            if (read.Truncated)
                blocks.Add(Note("This message is very long, and only its beginning is shown. Open it in Outlook for the rest."));

            return document;
        }

        /// <summary>
        /// Only headings and paragraphs can repeat the subject, and at least 4 characters must
        /// remain after Bare, so very short greetings never match. For example, "RE: Lunch plans"
        /// and "Lunch plans!" both become "lunch plans".
        /// </summary>
        private static bool RepeatsSubject(ReaderBlock block, string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return false;
            if (block.Kind != ReaderBlockKind.Heading && block.Kind != ReaderBlockKind.Paragraph) return false;

            string text = Bare(block.PlainText);
            return text.Length >= 4 && text == Bare(subject);
        }

        /// <summary>
        /// The text without reply and forward prefixes, trailing punctuation,
        /// case or repeated whitespace.
        /// </summary>
        private static string Bare(string text)
        {
            string bare = text.Trim();
            while (true)
            {
                // A reply or forward prefix is 2 to 4 characters before the first colon; any other
                // colon position, or an unknown prefix, ends the stripping.
                int colon = bare.IndexOf(':');
                if (colon < 2 || colon > 4) break;
                string prefix = bare.Substring(0, colon).ToUpperInvariant();
                if (prefix != "RE" && prefix != "FW" && prefix != "FWD" && prefix != "AW" && prefix != "WG" && prefix != "TR") break;
                // The loop strips stacked prefixes: "Re: Fwd: Budget" becomes "Fwd: Budget", then
                // "Budget".
                bare = bare.Substring(colon + 1).TrimStart();
            }
            // Only full stops, exclamation marks and spaces are trimmed from the end; a question
            // mark stays.
            bare = bare.TrimEnd('.', '!', ' ');

            StringBuilder builder = new StringBuilder(bare.Length);
            bool space = false;
            foreach (char ch in bare)
            {
                if (char.IsWhiteSpace(ch))
                {
                    space = true;
                    continue;
                }
                // A gap becomes one space only between two kept characters: leading whitespace is
                // dropped because the builder is still empty, and trailing whitespace because
                // nothing follows it.
                if (space && builder.Length > 0) builder.Append(' ');
                space = false;
                builder.Append(char.ToLowerInvariant(ch));
            }
            return builder.ToString();
        }

        /// <summary>
        /// A one-time disclosure link that, when clicked, replaces itself
        /// with what it hides.
        /// </summary>
        private static void AddToggle(BlockCollection blocks, string label, Action<Paragraph> open)
        {
            // The toggle is a small muted paragraph whose only inline is the link; that paragraph
            // is what the open callback receives and replaces.
            Paragraph paragraph = new Paragraph { FontSize = ParagraphGap, Foreground = Muted, Margin = new Thickness(0, 6, 0, 6) };
            Hyperlink link = new Hyperlink(new Run("▸  " + label))
            {
                Foreground = Muted,
                TextDecorations = null,
                Cursor = Cursors.Hand,
                ToolTip = "Show",
            };
            link.Click += (s, e) =>
            {
                // After open removes the paragraph, its Parent is null, so any later Click does
                // nothing and the disclosure happens only once.
                if (paragraph.Parent == null) return;
                open(paragraph);
            };
            paragraph.Inlines.Add(link);
            blocks.Add(paragraph);
        }

        /// <summary>
        /// Inserting each block before the same anchor keeps their order. The content, led by a
        /// rule, therefore lands where the toggle was, and the toggle is removed last.
        /// </summary>
        private static void InsertBlocks(BlockCollection blocks, Paragraph at, IReadOnlyList<ReaderBlock> source, int from, int to, bool plain, bool muted = false)
        {
            List<Block> built = new List<Block>();
            Build(built, source, from, to, plain, muted);
            blocks.InsertBefore(at, RuleBlock(new Thickness(0, 4, 0, 10)));
            foreach (Block b in built) blocks.InsertBefore(at, b);
            blocks.Remove(at);
        }

        /// <summary>
        /// Builds the links list the same way as InsertBlocks, one paragraph per link, so the rule
        /// and links take the toggle's place.
        /// </summary>
        private static void InsertLinks(BlockCollection blocks, Paragraph at, IReadOnlyList<ReaderLink> links)
        {
            blocks.InsertBefore(at, RuleBlock(new Thickness(0, 4, 0, 10)));
            foreach (ReaderLink link in links)
            {
                Paragraph paragraph = new Paragraph
                {
                    Margin = new Thickness(0, 0, 0, 4),
                    LineHeight = LineHeight,
                };
                Hyperlink hyperlink = new Hyperlink(new Run(link.Text))
                {
                    Foreground = LinkInk,
                    TextDecorations = LinkUnderline,
                    ToolTip = LinkTip(link.Link),
                };
                Uri target;
                // A link whose address doesn't parse as absolute is still shown, with its tooltip,
                // but has no NavigateUri.
                if (Uri.TryCreate(link.Link, UriKind.Absolute, out target)) hyperlink.NavigateUri = target;

                paragraph.Inlines.Add(hyperlink);

                // The site a link leads to is named beside it unless its text
                // already says so.
                string site = ReaderLinks.Site(link.Link);
                // The site name is added after three spaces, muted and small, unless the link text
                // already contains it, ignoring case.
                if (!string.IsNullOrEmpty(site) &&
                    link.Text.IndexOf(site, StringComparison.OrdinalIgnoreCase) < 0)
                    paragraph.Inlines.Add(new Run("   " + site) { Foreground = Muted, FontSize = ParagraphGap });

                blocks.InsertBefore(at, paragraph);
            }
            blocks.Remove(at);
        }

        private static void AddBlocks(BlockCollection blocks, IReadOnlyList<ReaderBlock> source, int from, int to, bool plain)
        {
            List<Block> built = new List<Block>();
            Build(built, source, from, to, plain, false);
            foreach (Block b in built) blocks.Add(b);
        }

        /// <summary>
        /// Converts source[from..to) to blocks. Runs of TableRow or Fact blocks become one table
        /// each. Setting i to end - 1 lets the loop's increment land on the first block after the
        /// group. Grouping stops at to, so a table never takes blocks from outside the range.
        /// </summary>
        private static void Build(List<Block> built, IReadOnlyList<ReaderBlock> source, int from, int to, bool plain, bool muted)
        {
            for (int i = from; i < to; i++)
            {
                ReaderBlock block = source[i];

                if (block.Kind == ReaderBlockKind.TableRow)
                {
                    // A table is the run of consecutive cell paragraphs.
                    int end = i;
                    while (end < to && source[end].Kind == ReaderBlockKind.TableRow) end++;
                    built.Add(TableOf(source, i, end, plain, muted, facts: false));
                    i = end - 1;
                    continue;
                }

                if (block.Kind == ReaderBlockKind.Fact)
                {
                    // Consecutive labelled facts are set as a two-column table.
                    int end = i;
                    while (end < to && source[end].Kind == ReaderBlockKind.Fact) end++;
                    built.Add(TableOf(source, i, end, plain, muted, facts: true));
                    i = end - 1;
                    continue;
                }

                built.Add(BlockOf(block, plain, muted));
            }
        }

        private static Block BlockOf(ReaderBlock block, bool plain, bool muted)
        {
            // Rules and quoted headers get their own blocks, and the settings below don't apply to
            // them.
            if (block.Kind == ReaderBlockKind.Rule)
                return RuleBlock(new Thickness(0, 4, 0, ParagraphGap));

            if (block.Kind == ReaderBlockKind.QuotedHeader)
                return QuotedHeaderOf(block);

            Paragraph paragraph = new Paragraph { LineHeight = LineHeight, Margin = new Thickness(0, 0, 0, ParagraphGap) };
            if (muted) paragraph.Foreground = Muted;

            double markerIndent = 0;
            if (block.Kind == ReaderBlockKind.Heading)
            {
                paragraph.FontWeight = FontWeights.SemiBold;
                paragraph.Margin = new Thickness(0, 10, 0, 6);
            }
            else if (block.Kind == ReaderBlockKind.ListItem)
            {
                // List level is clamped to 1..6 at 22 units each, so level 3 gets a 66-unit left
                // margin. The -17 text indent hangs the marker into that margin so wrapped lines
                // align under the text. The marker defaults to a bullet followed by an en space.
                markerIndent = 22 * Math.Max(1, Math.Min(block.Level, 6));
                paragraph.TextIndent = -17;
                paragraph.Margin = new Thickness(markerIndent, 0, 0, 6);
                paragraph.Inlines.Add(new Run((block.Marker ?? "•") + "\u2002"));
            }
            else if (block.Kind == ReaderBlockKind.Preformatted)
            {
                paragraph.FontFamily = Mono;
                paragraph.FontSize = 13.5;
                paragraph.Background = CodeFill;
                paragraph.Padding = new Thickness(8, 6, 8, 6);
                // NaN LineHeight lets preformatted lines take their natural height instead of the
                // fixed body spacing.
                paragraph.LineHeight = double.NaN;
                paragraph.TextAlignment = TextAlignment.Left;
                paragraph.IsHyphenationEnabled = false;
            }

            // Quoted text gets a 2px left bar. Padding is 10 at depth 1, 22 at depth 2, and at
            // most 58 from depth 5 on. The text is muted unless muted already set it.
            if (block.QuoteDepth > 0)
            {
                paragraph.BorderBrush = QuoteBar;
                paragraph.BorderThickness = new Thickness(2, 0, 0, 0);
                // 10px bar clearance; 12px per level beyond the first.
                paragraph.Padding = new Thickness(10 + 12 * Math.Min(block.QuoteDepth - 1, 4), 0, 0, 0);
                if (!muted) paragraph.Foreground = Muted;
            }

            // Headings are already semibold as a whole, so their bold runs add nothing; messages
            // sent by a program get no bold at all.
            AddRuns(paragraph.Inlines, block.Runs, 0, block.Runs.Count,
                plain || block.Kind == ReaderBlockKind.Heading);

            return paragraph;
        }

        /// <summary>
        /// A quoted sender block shown as a one-line summary, ruled above,
        /// with the full header in its tooltip when the summary shortens it.
        /// </summary>
        private static Block QuotedHeaderOf(ReaderBlock block)
        {
            // When DescribeQuotedHeader gives a summary, it is shown above a top border. When it
            // gives null, the paragraph shrinks to 1-unit text with no padding, so only the border
            // line is left.
            string source = block.PlainText;
            string preview = EmailReader.DescribeQuotedHeader(source);

            Paragraph paragraph = new Paragraph
            {
                FontSize = ParagraphGap,
                Foreground = Muted,
                LineHeight = double.NaN,
                Margin = new Thickness(0, 6, 0, 10),
                BorderBrush = Rule,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 8, 0, 0),
            };

            if (preview != null)
            {
                paragraph.Inlines.Add(new Run(preview));
                // The tooltip is only worth showing when the summary left
                // something out.
                if (preview != source.Trim())
                    paragraph.ToolTip = source.Length > 600 ? source.Substring(0, 600) + "…" : source;
            }
            else
            {
                // Nothing to summarise: only the rule is left.
                paragraph.FontSize = 1;
                paragraph.Padding = new Thickness(0);
            }
            return paragraph;
        }

        /// <summary>
        /// An empty paragraph at font size 1 whose 1px bottom border draws the line; the caller's
        /// margin sets the space around it.
        /// </summary>
        private static Block RuleBlock(Thickness margin)
        {
            return new Paragraph
            {
                FontSize = 1,
                Margin = margin,
                BorderBrush = Rule,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
        }

        private static Paragraph NoteWithOriginal(string text)
        {
            // The trailing space separates the note text from the "See it as sent" link.
            Paragraph paragraph = Note(text + " ");
            paragraph.Inlines.Add(new Hyperlink(new Run("See it as sent")) { NavigateUri = SeeOriginalUri, Foreground = LinkInk, TextDecorations = LinkUnderline, Cursor = Cursors.Hand });
            return paragraph;
        }

        private static Paragraph Note(string text)
        {
            return new Paragraph(new Run(text)) { FontSize = ParagraphGap, Foreground = Muted, Margin = new Thickness(0, 6, 0, 6) };
        }

        /// <summary>
        /// Splits each source block's runs into cells at cell-break runs, then builds one row per
        /// block. The column count is the widest row's cell count; shorter rows simply have fewer
        /// cells.
        /// </summary>
        private static Block TableOf(IReadOnlyList<ReaderBlock> source, int from, int to, bool plain, bool muted, bool facts = false)
        {
            // For facts, the first column holds the labels: fixed width,
            // muted and never bold.

            Table table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 14), TextAlignment = TextAlignment.Left };

            // Each row's cells as ranges of runs, split at cell breaks.
            List<List<KeyValuePair<int, int>>> rowRanges = new List<List<KeyValuePair<int, int>>>();
            int columns = 1;
            for (int i = from; i < to; i++)
            {
                IReadOnlyList<ReaderRun> runs = source[i].Runs;
                List<KeyValuePair<int, int>> ranges = new List<KeyValuePair<int, int>>();
                int start = 0;
                // Looping to runs.Count inclusive closes the last cell. Runs [a, break, b, break]
                // give ranges (0,1), (2,3) and (4,4): three cells, the last empty. A row with no
                // runs gives one empty cell. The break runs fall outside every range.
                for (int j = 0; j <= runs.Count; j++)
                {
                    if (j < runs.Count && !runs[j].IsCellBreak) continue;
                    ranges.Add(new KeyValuePair<int, int>(start, j));
                    start = j + 1;
                }
                columns = Math.Max(columns, ranges.Count);
                rowRanges.Add(ranges);
            }
            // In a facts table, the first column is fixed at 150 units for the labels; the other
            // columns share the rest.
            for (int c = 0; c < columns; c++) table.Columns.Add(facts && c == 0
                ? new TableColumn { Width = new GridLength(150) } : new TableColumn());

            TableRowGroup group = new TableRowGroup();
            for (int r = 0; r < rowRanges.Count; r++)
            {
                TableRow row = new TableRow();
                IReadOnlyList<ReaderRun> runs = source[from + r].Runs;
                foreach (KeyValuePair<int, int> range in rowRanges[r])
                {
                    Paragraph paragraph = new Paragraph { Margin = new Thickness(0), LineHeight = LineHeight };
                    if (muted) paragraph.Foreground = Muted;
                    // In a facts table, the first cell is the label, so it is muted and its runs
                    // are never bold.
                    if (facts && row.Cells.Count == 0) paragraph.Foreground = Muted;
                    AddRuns(paragraph.Inlines, runs, range.Key, range.Value,
                        plain || (facts && row.Cells.Count == 0));
                    TableCell cell = new TableCell(paragraph)
                    {
                        Padding = new Thickness(0, 3, 14, 3),
                        BorderBrush = Rule,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                    };
                    row.Cells.Add(cell);
                }
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>
        /// Adds runs[from..to) as inlines. Bold applies only when plain is false, while
        /// strikethrough and highlight always apply. A run with a link is wrapped in a hyperlink
        /// that gets a NavigateUri only when the address parses as absolute.
        /// </summary>
        private static void AddRuns(InlineCollection inlines, IReadOnlyList<ReaderRun> runs, int from, int to, bool plain)
        {
            for (int i = from; i < to; i++)
            {
                ReaderRun run = runs[i];
                if (run.IsLineBreak)
                {
                    inlines.Add(new LineBreak());
                    continue;
                }
                if (run.IsCellBreak)
                {
                    // A cell break outside a table becomes three spaces, so neighbouring cell
                    // texts stay apart.
                    inlines.Add(new Run("   "));
                    continue;
                }

                Run content = new Run(run.Text);
                if (!plain)
                {
                    if ((run.Style & ReaderStyle.Bold) != 0) content.FontWeight = FontWeights.SemiBold;
                }
                if ((run.Style & ReaderStyle.Strike) != 0) content.TextDecorations = TextDecorations.Strikethrough;
                if ((run.Style & ReaderStyle.Highlight) != 0) content.Background = HighlightInk;

                if (run.Link == null)
                {
                    inlines.Add(content);
                    continue;
                }

                Hyperlink hyperlink = new Hyperlink(content)
                {
                    Foreground = LinkInk,
                    TextDecorations = LinkUnderline,
                    ToolTip = LinkTip(run.Link),
                };

                Uri target;
                if (Uri.TryCreate(run.Link, UriKind.Absolute, out target))
                    hyperlink.NavigateUri = target;

                inlines.Add(hyperlink);
            }
        }

        /// <summary>
        /// What a tooltip over the link says it will do: for an address, to
        /// whom the note will go; for a link, where that really leads and, for
        /// one wrapped in a scanner, that the wrapper is where it passes first.
        /// </summary>
        private static string LinkTip(string link)
        {
            // For a mailto: address, the tooltip names what ReaderLinks.Site returns for it.
            if (link.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                return "Write to " + ReaderLinks.Site(link);

            string destination = ReaderLinks.Destination(link);
            // The destination is cut to 200 characters plus an ellipsis, under a first line with
            // the site.
            string shown = destination.Length > 200 ? destination.Substring(0, 200) + "…" : destination;
            string tip = ReaderLinks.Site(link) + Environment.NewLine + shown;
            if (ReaderLinks.IsWrapped(link))
                tip += Environment.NewLine + "Opens by way of a link-checking service, as your mailbox sets it to.";
            return tip;
        }
    }

    /// <summary>
    /// Event data for a meeting reply, carrying the reply with the entry and store ids given to it;
    /// Kind maps the reply to what to compose next.
    /// </summary>
    public sealed class MeetingResponseRequest : EventArgs
    {
        public MeetingResponseRequest(MyPA.Mail.Reader.MeetingReply reply, string entryId, string storeId)
        {
            Reply = reply;
            EntryId = entryId;
            StoreId = storeId;
        }

        public MyPA.Mail.Reader.MeetingReply Reply { get; }
        public string EntryId { get; }
        public string StoreId { get; }

        /// <summary>What to go on to compose.</summary>
        public MailComposeKind Kind
        {
            get
            {
                switch (Reply) {
                    case MyPA.Mail.Reader.MeetingReply.Accept:
                        return MailComposeKind.AcceptMeeting;
                    case MyPA.Mail.Reader.MeetingReply.Tentative:
                        return MailComposeKind.TentativeMeeting;
                    // Any reply other than Accept or Tentative, including values outside the named
                    // ones, composes a decline.
                    default:
                        return MailComposeKind.DeclineMeeting;
                }
            }
        }
    }

    /// <summary>
    /// Event data for a clicked mailto: link; its constructor is private, so From is the only way
    /// to make one, and it returns null for anything it can't read.
    /// </summary>
    public sealed class MailLinkEventArgs : EventArgs
    {
        private MailLinkEventArgs(string address, string subject)
        {
            Address = address;
            Subject = subject;
        }

        public string Address { get; }
        public string Subject { get; }

        /// <summary>
        /// A mailto: link read as an address and an optional subject; null
        /// for a value that does not hold one.
        /// </summary>
        public static MailLinkEventArgs From(string link)
        {
            if (string.IsNullOrWhiteSpace(link) ||
                !link.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                return null;

            string rest = link.Substring(7);
            int query = rest.IndexOf('?');
            // Of several recipients, only the first is kept.
            string address = Unescape(query >= 0 ? rest.Substring(0, query) : rest).Trim();
            int cut = address.IndexOfAny(new char[] { ',', ';' });
            // The cut is made after unescaping, so an encoded comma or semicolon also separates
            // recipients.
            if (cut > 0) address = address.Substring(0, cut).Trim();
            // The address must contain an '@' after at least one character; anything else makes
            // the link unreadable and returns null.
            if (address.Length == 0 || address.IndexOf('@') <= 0) return null;

            string subject = null;
            if (query >= 0)
            {
                // Parameter names are matched ignoring case; other parameters are ignored, and if
                // subject appears more than once, the last one wins.
                foreach (string part in rest.Substring(query + 1).Split('&'))
                {
                    int at = part.IndexOf('=');
                    if (at > 0 && part.Substring(0, at).Equals("subject", StringComparison.OrdinalIgnoreCase))
                        subject = Unescape(part.Substring(at + 1).Replace('+', ' '));
                }
            }
            // A blank subject comes back as null; any other is trimmed.
            return new MailLinkEventArgs(address, string.IsNullOrWhiteSpace(subject) ? null : subject.Trim());
        }

        private static string Unescape(string text)
        {
            // A string that UnescapeDataString rejects with a format error is returned unchanged
            // instead of failing the parse.
            try { return Uri.UnescapeDataString(text); }
            catch (UriFormatException) { return text; }
        }
    }
}
