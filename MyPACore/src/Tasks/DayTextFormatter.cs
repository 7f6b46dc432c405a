/*
 * Renders one day's entries either as readable text or as a CSV, HTML or Markdown table. Every
 * form drops null entries and lists all-day entries first, then by start, then by end. Format
 * orders its entries inline, while the three table forms share Ordered and build cells through
 * TableRow, whose five cells line up with TableHeaders. Time ranges come from TimeFormat.Range
 * with a hyphen. With nothing to show, the readable form still prints the date and "Nothing
 * scheduled.", while each table form returns an empty string with no header row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace MyPA.Tasks
{
    /// <summary>
    /// The day's schedule laid out as plain text (readable) or a table (paste-able into a sheet,
    /// and tabular).
    /// </summary>
    public static class DayTextFormatter
    {
        /// <summary>
        /// Each task line is this bullet after TitleColumn spaces, so the bullet starts under the
        /// title text of its entry.
        /// </summary>
        private const string TaskBullet = "- ";

        /// <summary>Characters reserved for the time column in the readable form, so the titles line up.</summary>
        private const int TitleColumn = 15;

        public static string Format(DateTime date, IReadOnlyList<DayTextEntry> entries)
        {
            var sb = new StringBuilder();
            // The heading uses the current culture, so day and month names follow the user's
            // locale; the table Date cell uses invariant yyyy-MM-dd instead.
            sb.AppendLine(date.ToString("dddd d MMMM yyyy", CultureInfo.CurrentCulture));

            // An all-day entry sorts before a 09:00 one regardless of times. Two timed entries
            // with the same start put the one that ends earlier first.
            var ordered = (entries ?? Array.Empty<DayTextEntry>())
                .Where(e => e != null)
                .OrderBy(e => e.IsAllDay ? 0 : 1)       // all-day entries first
                .ThenBy(e => e.Start)
                .ThenBy(e => e.End)
                .ToList();

            // An empty list and a list holding only nulls both end up here, after the date
            // heading.
            if (ordered.Count == 0)
            {
                sb.AppendLine();
                sb.AppendLine("Nothing scheduled.");
                return sb.ToString();
            }

            sb.AppendLine();
            foreach (var e in ordered)
            {
                var time = e.IsAllDay ? "All day" : FormatTimeRange(e.Start, e.End);
                // "All day" is 7 characters, so 8 spaces follow it. A time text of 15 characters
                // or more is not cut and pushes the title right.
                sb.Append(time.PadRight(TitleColumn));
                sb.Append(string.IsNullOrWhiteSpace(e.Title) ? "(untitled)" : e.Title.Trim());
                if (!string.IsNullOrWhiteSpace(e.Location))
                {
                    // The location is added only when it has non-whitespace text, trimmed, after
                    // two spaces.
                    sb.Append("  (").Append(e.Location.Trim()).Append(")");
                }
                sb.AppendLine();

                // Tasks hang under their entry, each on its own indented line.
                foreach (var task in e.Tasks)
                {
                    // Blank tasks are skipped rather than printed as a bare bullet.
                    if (string.IsNullOrWhiteSpace(task))
                    {
                        continue;
                    }
                    sb.Append(new string(' ', TitleColumn)).Append(TaskBullet).AppendLine(task.Trim());
                }
            }

            return sb.ToString();
        }

        #region Tables

        // One row per activity, so a sheet can be sorted, filtered and totalled per column;
        // tasks are joined into a single cell.

        private static readonly string[] TableHeaders = { "Date", "Time", "Item", "Location", "Tasks" };

        /// <summary>Comma-separated, with quoting where a cell needs it.</summary>
        public static string FormatCsv(DateTime date, IReadOnlyList<DayTextEntry> entries)
        {
            var ordered = Ordered(entries);
            if (ordered.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // Headers pass through the same escaping as cells.
            sb.AppendLine(string.Join(",", TableHeaders.Select(EscapeCsv)));
            foreach (var e in ordered)
            {
                sb.AppendLine(string.Join(",", TableRow(date, e).Select(EscapeCsv)));
            }
            return sb.ToString();
        }

        /// <summary>A real &lt;table&gt;, for pasting into an HTML field or mail body.</summary>
        public static string FormatHtml(DateTime date, IReadOnlyList<DayTextEntry> entries)
        {
            var ordered = Ordered(entries);
            if (ordered.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append("<table><thead><tr>");
            foreach (var h in TableHeaders)
            {
                // Encoding makes a title holding < or & show as text rather than markup.
                sb.AppendFormat("<th>{0}</th>", WebUtility.HtmlEncode(h));
            }
            sb.Append("</tr></thead><tbody>");
            foreach (var e in ordered)
            {
                sb.Append("<tr>");
                foreach (var cell in TableRow(date, e))
                {
                    // A null cell becomes an empty td.
                    sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(cell ?? string.Empty));
                }
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
            return sb.ToString();
        }

        /// <summary>A Markdown pipe table.</summary>
        public static string FormatMarkdown(DateTime date, IReadOnlyList<DayTextEntry> entries)
        {
            var ordered = Ordered(entries);
            if (ordered.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.AppendLine("| " + string.Join(" | ", TableHeaders.Select(EscapeMarkdown)) + " |");
            // Markdown needs this dashed row, one per header, for the lines to render as a table.
            sb.AppendLine("| " + string.Join(" | ", TableHeaders.Select(h => "---")) + " |");
            foreach (var e in ordered)
            {
                sb.AppendLine("| " + string.Join(" | ", TableRow(date, e).Select(EscapeMarkdown)) + " |");
            }
            return sb.ToString();
        }

        private static string[] TableRow(DateTime date, DayTextEntry entry)
        {
            // Cell order must match TableHeaders. Tasks skip blanks, are trimmed and joined with
            // "; ": tasks "call", " ", "email " become "call; email".
            return new[]
            {
                date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                entry.IsAllDay ? "All day" : FormatTimeRange(entry.Start, entry.End),
                string.IsNullOrWhiteSpace(entry.Title) ? "(untitled)" : entry.Title.Trim(),
                entry.Location?.Trim() ?? string.Empty,
                string.Join("; ", entry.Tasks.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()))
            };
        }

        /// <summary>
        /// Must keep the same ordering as Format's inline query, or the readable text and the
        /// tables would list entries in different orders.
        /// </summary>
        private static List<DayTextEntry> Ordered(IReadOnlyList<DayTextEntry> entries)
        {
            return (entries ?? Array.Empty<DayTextEntry>())
                .Where(e => e != null)
                .OrderBy(e => e.IsAllDay ? 0 : 1)
                .ThenBy(e => e.Start)
                .ThenBy(e => e.End)
                .ToList();
        }

        private static string EscapeCsv(string value)
        {
            value = value ?? string.Empty;
            // Only cells holding a comma, quote or line break are quoted, with inner quotes
            // doubled. For example, Say "hi", Bob becomes "Say ""hi"", Bob".
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        }

        /// <summary>An item name can carry a pipe, which in a cell would split the row into two.</summary>
        private static string EscapeMarkdown(string value)
        {
            // Line breaks would end the table row, so each becomes a space. CRLF is replaced
            // first, so "a\r\nb" gives "a b" with one space, not two.
            return (value ?? string.Empty)
                .Replace("|", "\\|")
                .Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
        }

        #endregion

        private static string FormatTimeRange(DateTime start, DateTime end)
        {
            return TimeFormat.Range(start, end, "-");
        }
    }
}
