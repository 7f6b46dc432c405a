/*
 * Defines the pieces a reader document is built from. A block holds a kind, nesting values and a
 * list of text runs, and each run carries a style and an optional link. Line and cell breaks are
 * encoded as runs whose text is exactly a newline or a tab.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MyPA.Mail.Reader
{
    public sealed class ReaderRun
    {
        public const string LineBreakText = "\n";

        public const string CellBreakText = "\t";

        public ReaderRun(string text, ReaderStyle style = ReaderStyle.None, string link = null)
        {
            Text = text ?? string.Empty;
            Style = style;
            Link = link;
        }

        public string Text { get; }

        public ReaderStyle Style { get; }

        public string Link { get; }

        /// <summary>
        /// The reference check is a fast path for runs built from the constant. The value
        /// comparison still catches any run whose text is exactly one newline.
        /// </summary>
        public bool IsLineBreak => ReferenceEquals(Text, LineBreakText) || Text == LineBreakText;

        public bool IsCellBreak => ReferenceEquals(Text, CellBreakText) || Text == CellBreakText;
    }

    public sealed class ReaderLink
    {
        public ReaderLink(string text, string link)
        {
            Text = text ?? string.Empty;
            Link = link;
        }

        public string Text { get; }

        public string Link { get; }
    }

    public sealed class ReaderBlock
    {
        public ReaderBlock(ReaderBlockKind kind, IReadOnlyList<ReaderRun> runs, int level = 0, string marker = null, int quoteDepth = 0)
        {
            Kind = kind;
            Runs = runs ?? Array.Empty<ReaderRun>();
            Level = level;
            Marker = marker;
            QuoteDepth = quoteDepth;
        }

        public ReaderBlockKind Kind { get; }

        public IReadOnlyList<ReaderRun> Runs { get; }

        public int Level { get; }

        public string Marker { get; }

        public int QuoteDepth { get; }

        /// <summary>
        /// Joins every run's text in order, so break runs appear as literal newline and tab
        /// characters. A single run is returned directly without a builder, and no runs gives an
        /// empty string.
        /// </summary>
        public string PlainText
        {
            get
            {
                if (Runs.Count == 1)
                    return Runs[0].Text;

                var builder = new StringBuilder();
                foreach (var run in Runs)
                {
                    builder.Append(run.Text);
                }
                return builder.ToString();
            }
        }
    }
}
