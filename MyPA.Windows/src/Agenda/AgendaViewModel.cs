/*
 * Builds the agenda's display models: vertical connector segments between blocks, a per-day
 * timesheet summary with per-category rows, and time-of-day markers.
 * DayTimesheetSummaryViewModel.Create walks a day's blocks and their items and works out planned
 * minutes for each one. It sorts those minutes into task, meeting or commute totals and also
 * spreads them across the item's categories through CategoryAggregate accumulators. Those
 * accumulators become CategoryTimesheetSummaryViewModel rows. GetClipboardText then renders the
 * finished snapshot as plain text, Markdown, CSV or HTML. Connectors use three shared frozen
 * brushes, and their reference identity is part of each connector's Key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Windows.Threading;
using Application = System.Windows.Application;
using ApplicationCommands = System.Windows.Input.ApplicationCommands;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Office.Interop.Outlook;

namespace MyPA.Agenda
{
    /// <summary>
    /// Vertical line segment from Start to End at a fixed x position. Instances come only from the
    /// three factory methods, and the stroke brush they pass marks the connector's kind.
    /// </summary>
    internal sealed class AgendaBlockConnectorViewModel
    {
        /// <summary>
        /// Created once and frozen. Key later tells kinds apart by comparing these exact instances,
        /// so a connector must reuse them rather than an equal-looking copy.
        /// </summary>
        private static readonly Brush ConnectorStroke = CreateConnectorStroke();
        private static readonly Brush FadingConnectorStroke = CreateFadingConnectorStroke();
        private static readonly Brush StartConnectorStroke = CreateStartConnectorStroke();

        /// <summary>
        /// Start and End are swapped when given in reverse order, so Start &lt;= End always holds;
        /// for example (80, 20) is stored as Start 20, End 80.
        /// </summary>
        private AgendaBlockConnectorViewModel(double start, double end, Brush stroke)
        {
            if (end < start)
            {
                var swap = end;
                end = start;
                start = swap;
            }

            Start = start;
            End = end;
            Stroke = stroke ?? ConnectorStroke;
        }

        public double Start { get; }

        public double End { get; }

        /// <summary>
        /// Every connector shares this x position whatever its vertical extent.
        /// </summary>
        public double CenterX => 125d;

        public Brush Stroke { get; }

        /// <summary>
        /// Identity string built from round-trip ("R") formatted coordinates plus one letter for
        /// the kind, found by reference comparison: s for start, e for end, b for any other brush.
        /// For example, a start connector from 10 to 40 gives "10|40|s". Two connectors with equal
        /// keys draw identically.
        /// </summary>
        internal string Key => $"{Start:R}|{End:R}|{(ReferenceEquals(Stroke, StartConnectorStroke) ? "s" : ReferenceEquals(Stroke, FadingConnectorStroke) ? "e" : "b")}";

        /// <summary>
        /// Plain solid connector drawn between two blocks.
        /// </summary>
        public static AgendaBlockConnectorViewModel CreateBetweenConnector(double start, double end)
        {
            return new AgendaBlockConnectorViewModel(start, end, ConnectorStroke);
        }

        /// <summary>
        /// Connector whose top end fades in, for the segment leading into the first block.
        /// </summary>
        public static AgendaBlockConnectorViewModel CreateStartConnector(double start, double end)
        {
            return new AgendaBlockConnectorViewModel(start, end, StartConnectorStroke);
        }

        /// <summary>
        /// Connector whose bottom end fades out, for the segment trailing after the last block.
        /// </summary>
        public static AgendaBlockConnectorViewModel CreateEndConnector(double start, double end)
        {
            return new AgendaBlockConnectorViewModel(start, end, FadingConnectorStroke);
        }

        private static Brush CreateConnectorStroke()
        {
            var brush = new SolidColorBrush(Color.FromRgb(0, 120, 212));
            // A frozen brush is immutable and can be shared by every connector and read from any
            // thread.
            brush.Freeze();
            return brush;
        }

        private static Brush CreateStartConnectorStroke()
        {
            // The gradient runs top to bottom along the centre line: transparent at 0, full colour
            // from 0.4 down, so the top 40% fades in.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1)
            };

            var baseColor = Color.FromRgb(0, 120, 212);
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, baseColor.R, baseColor.G, baseColor.B), 0.0));
            brush.GradientStops.Add(new GradientStop(baseColor, 0.4));
            brush.GradientStops.Add(new GradientStop(baseColor, 1.0));
            brush.Freeze();
            return brush;
        }

        private static Brush CreateFadingConnectorStroke()
        {
            // Mirror of the start stroke: opaque down to 0.6, then fading to fully transparent at
            // the bottom.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1)
            };

            var baseColor = Color.FromRgb(0, 120, 212);
            brush.GradientStops.Add(new GradientStop(baseColor, 0.0));
            brush.GradientStops.Add(new GradientStop(baseColor, 0.6));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, baseColor.R, baseColor.G, baseColor.B), 1.0));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Immutable snapshot of one day's planned minutes, split into task, meeting and commute totals
    /// plus a category breakdown. It is built by Create and only read afterwards.
    /// </summary>
    internal sealed class DayTimesheetSummaryViewModel
    {
        public const double CollapsedCategoryHeight = 48d;

        private static readonly string UncategorizedLabel = "Uncategorized";

        private readonly ReadOnlyCollection<CategoryTimesheetSummaryViewModel> _categories;

        /// <summary>
        /// Negative totals are clamped to zero. The categories are copied into a new list behind a
        /// read-only wrapper, so later changes to the caller's list do not reach the snapshot. A
        /// null list becomes empty.
        /// </summary>
        public DayTimesheetSummaryViewModel(
            DateTime date,
            string dayLabel,
            int taskMinutes,
            int meetingMinutes,
            int commuteMinutes,
            IReadOnlyList<CategoryTimesheetSummaryViewModel> categories)
        {
            Date = date.Date;
            // A blank label falls back to abbreviated weekday, two-digit day and abbreviated month
            // in the current culture.
            DayLabel = string.IsNullOrWhiteSpace(dayLabel) ? date.ToString("ddd, dd MMM") : dayLabel;
            TaskMinutes = Math.Max(0, taskMinutes);
            MeetingMinutes = Math.Max(0, meetingMinutes);
            CommuteMinutes = Math.Max(0, commuteMinutes);

            var categoryList = categories?.ToList() ?? new List<CategoryTimesheetSummaryViewModel>();
            _categories = new ReadOnlyCollection<CategoryTimesheetSummaryViewModel>(categoryList);
        }

        public DateTime Date { get; }

        public string DayLabel { get; }

        public int TaskMinutes { get; }

        public int MeetingMinutes { get; }

        public int CommuteMinutes { get; }

        public TimeSpan TaskDuration => TimeSpan.FromMinutes(TaskMinutes);

        public TimeSpan MeetingDuration => TimeSpan.FromMinutes(MeetingMinutes);

        public TimeSpan CommuteDuration => TimeSpan.FromMinutes(CommuteMinutes);

        public IReadOnlyList<CategoryTimesheetSummaryViewModel> CategoryBreakdown => _categories;

        public bool HasCategoryBreakdown => _categories.Count > 0;

        /// <summary>
        /// True when any total is positive or at least one category row exists; an all-zero day
        /// with no categories has no content.
        /// </summary>
        public bool HasContent => TaskMinutes > 0 || MeetingMinutes > 0 || CommuteMinutes > 0 || HasCategoryBreakdown;

        /// <summary>
        /// All three segments always appear, even at zero. For example, label L with 90, 0 and 45
        /// minutes gives "L: 1 hr 30 mins tasks + 0 mins meetings + 45 mins commute".
        /// </summary>
        public string OverallSummaryText
        {
            get
            {
                var segments = new List<string>
                {
                    FormatDuration(TaskMinutes) + " tasks",
                    FormatDuration(MeetingMinutes) + " meetings",
                    FormatDuration(CommuteMinutes) + " commute"
                };

                var combined = string.Join(" + ", segments);
                return $"{DayLabel}: {combined}";
            }
        }

        /// <summary>
        /// Any format value not matched here, including undefined enum values, produces plain text.
        /// </summary>
        public string GetClipboardText(TimesheetSummaryCopyFormat format) => format switch
        {
            TimesheetSummaryCopyFormat.Markdown => BuildMarkdown(),
            TimesheetSummaryCopyFormat.Csv => BuildCsv(),
            TimesheetSummaryCopyFormat.Html => BuildHtml(),
            _ => BuildPlainText()
        };

        /// <summary>
        /// Aggregates one day. A null day yields an empty summary dated today, with a label built
        /// from today's date.
        /// </summary>
        public static DayTimesheetSummaryViewModel Create(AgendaDayViewModel day)
        {
            if (day == null)
            {
                return new DayTimesheetSummaryViewModel(
                    DateTime.Today,
                    string.Empty,
                    0,
                    0,
                    0,
                    Array.Empty<CategoryTimesheetSummaryViewModel>());
            }

            // Keys compare case-insensitively, so "Work" and "work" add to one aggregate, which
            // keeps the spelling seen first.
            var categoryAggregates = new Dictionary<string, CategoryAggregate>(StringComparer.OrdinalIgnoreCase);
            var taskMinutes = 0;
            var meetingMinutes = 0;
            var commuteMinutes = 0;

            // A null Blocks collection, null blocks and blocks without Items are all skipped
            // rather than failing.
            foreach (var block in day.Blocks ?? new ObservableCollection<AgendaBlockViewModel>())
            {
                if (block?.Items == null)
                {
                    continue;
                }

                foreach (var item in block.Items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    var minutes = GetPlannedMinutes(item, block);
                    // Items with zero or negative planned minutes add nothing to the totals or the
                    // categories.
                    if (minutes <= 0)
                    {
                        continue;
                    }

                    var isCommute = IsCommuteItem(item, block);
                    // A commute item that counts as a morning commute is dropped from all totals
                    // and categories. Other commute items go to the commute total instead of tasks
                    // or meetings.
                    var isMorningCommute = isCommute && IsMorningCommute(item, block);
                    if (item.IsTask)
                    {
                        if (isCommute)
                        {
                            if (!isMorningCommute)
                            {
                                commuteMinutes += minutes;
                                // Task items pass a null appointment, so the category brush comes
                                // from the task; appointment items below do the reverse.
                                AddCategoryMinutes(categoryAggregates, item.Task?.Category, minutes, item.Task, null!);
                            }
                        }
                        else
                        {
                            taskMinutes += minutes;
                            AddCategoryMinutes(categoryAggregates, item.Task?.Category, minutes, item.Task, null!);
                        }
                    }
                    else if (item.IsAppointment)
                    {
                        if (isCommute)
                        {
                            if (!isMorningCommute)
                            {
                                commuteMinutes += minutes;
                                AddCategoryMinutes(categoryAggregates, item.Appointment?.Category, minutes, null!, item.Appointment);
                            }
                        }
                        else
                        {
                            meetingMinutes += minutes;
                            AddCategoryMinutes(categoryAggregates, item.Appointment?.Category, minutes, null!, item.Appointment);
                        }
                    }
                }
            }

            // Only categories with positive minutes are kept, ordered by minutes descending and
            // then by name ignoring case. For example, A 60, B 60 and C 90 come out as C, A, B.
            var categories = categoryAggregates.Values
                .Where(c => c.Minutes > 0)
                .OrderByDescending(c => c.Minutes)
                .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => c.ToViewModel())
                .ToList();

            // A label from the root view model wins; if it is null, the date is formatted locally.
            var dayLabel = day.Root?.GetSummaryDayLabel(day.Date)
                ?? day.Date.ToString("ddd, dd MMM");

            return new DayTimesheetSummaryViewModel(
                day.Date,
                dayLabel,
                taskMinutes,
                meetingMinutes,
                commuteMinutes,
                categories);
        }

        /// <summary>
        /// Tasks report ScheduledMinutes as stored. Appointments round their agenda span to the
        /// nearest minute, with a floor of 1: a 29.6-minute span gives 30, and a 10-second span
        /// rounds to 0 and is raised to 1. Math.Round rounds midpoints to even, so 30.5 gives 30.
        /// An item that is neither falls back to the block's appointment span, and returns 0
        /// without one.
        /// </summary>
        private static int GetPlannedMinutes(AgendaBlockItemViewModel item, AgendaBlockViewModel block)
        {
            if (item == null)
            {
                return 0;
            }

            if (item.IsTask)
            {
                return item.ScheduledMinutes;
            }

            if (item.IsAppointment && item.Appointment != null)
            {
                var span = item.Appointment.AgendaEnd - item.Appointment.AgendaStart;
                return Math.Max(1, (int)Math.Round(span.TotalMinutes));
            }

            if (block?.Appointment != null)
            {
                var span = block.Appointment.AgendaEnd - block.Appointment.AgendaStart;
                return Math.Max(1, (int)Math.Round(span.TotalMinutes));
            }

            return 0;
        }

        /// <summary>
        /// Appointment items count as commute through their own flag, the block's flag, or markers
        /// on either appointment. Task items count only through block-level signals.
        /// </summary>
        private static bool IsCommuteItem(AgendaBlockItemViewModel item, AgendaBlockViewModel block)
        {
            if (item == null)
            {
                return false;
            }

            var blockCommute = HasCommuteMarkers(block?.Appointment);

            if (item.IsAppointment)
            {
                return item.IsCommute || (block?.IsCommute ?? false) || blockCommute || HasCommuteMarkers(item.Appointment);
            }

            if (item.IsTask)
            {
                return (block?.IsCommute ?? false) || blockCommute;
            }

            return false;
        }

        /// <summary>
        /// A commute counts as morning only when the appointment (the item's, else the block's)
        /// carries the Commute marker itself, has no slot flagged BeforeMeeting, and starts before
        /// noon. For example, a commute at 08:15 with no such slot returns true and is dropped,
        /// while one at 17:30 returns false and is counted.
        /// </summary>
        private static bool IsMorningCommute(AgendaBlockItemViewModel item, AgendaBlockViewModel block)
        {
            var appointment = item?.Appointment ?? block?.Appointment;
            if (appointment == null)
            {
                return false;
            }

            var markers = AgendaAppointmentDisplayHelper.GetMarkers(appointment);
            if (!markers.HasFlag(TaskSlotMarker.Commute))
            {
                return false;
            }

            if (appointment.AgendaSlots?.Any(s => s?.BeforeMeeting == true) == true)
            {
                return false;
            }

            return appointment.AgendaStart.TimeOfDay < TimeSpan.FromHours(12);
        }

        /// <summary>
        /// True when the appointment carries any of four markers: the two commute markers or the
        /// two meeting markers. The None check only returns early.
        /// </summary>
        private static bool HasCommuteMarkers(OutlookAppointment? appointment)
        {
            if (appointment == null)
            {
                return false;
            }

            var markers = AgendaAppointmentDisplayHelper.GetMarkers(appointment);
            if (markers == TaskSlotMarker.None)
            {
                return false;
            }

            return markers.HasFlag(TaskSlotMarker.Commute)
                || markers.HasFlag(TaskSlotMarker.CommuteBefore)
                || markers.HasFlag(TaskSlotMarker.Meeting)
                || markers.HasFlag(TaskSlotMarker.MeetingBefore);
        }

        /// <summary>
        /// Splits one item's minutes evenly across its categories and gives the remainder one
        /// minute at a time to the first entries, so the shares always add up to the input. For
        /// example, 10 minutes over "A;B;C" gives 4, 3 and 3. An item with no usable category goes
        /// wholly to Uncategorized.
        /// </summary>
        private static void AddCategoryMinutes(IDictionary<string, CategoryAggregate> categories, string? categoryValue, int minutes, OutlookTask task, OutlookAppointment appointment)
        {
            if (minutes <= 0 || categories == null)
            {
                return;
            }

            var entries = SplitCategories(categoryValue);
            if (entries.Count == 0)
            {
                entries.Add(UncategorizedLabel);
            }

            var totalMinutes = Math.Max(1, minutes);
            var count = entries.Count;
            var baseShare = totalMinutes / count;
            var remainder = totalMinutes % count;

            for (var i = 0; i < count; i++)
            {
                var share = baseShare + (i < remainder ? 1 : 0);
                var name = entries[i];

                if (!categories.TryGetValue(name, out var aggregate))
                {
                    aggregate = new CategoryAggregate(name);
                    categories[name] = aggregate;
                }

                aggregate.Minutes += share;
                // The colour is set by the first item that contributes to a category; later items
                // leave it unchanged.
                aggregate.UpdateBrush(task, appointment);
            }
        }

        /// <summary>
        /// Accepts either ';' or ',' as a separator. Each part is trimmed, blank parts are dropped,
        /// and case-insensitive duplicates keep their first spelling. For example, " Work, work
        /// ;Home" gives Work and Home.
        /// </summary>
        private static List<string> SplitCategories(string? value)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return result;
            }

            foreach (var part in value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = part.Trim();
                if (!string.IsNullOrEmpty(trimmed) && !result.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(trimmed);
                }
            }

            return result;
        }

        /// <summary>
        /// Zero or negative gives "0 mins"; otherwise hours and leftover minutes with singular and
        /// plural forms. For example, 61 gives "1 hr 1 min", 125 gives "2 hrs 5 mins" and 120 gives
        /// "2 hrs".
        /// </summary>
        private static string FormatDuration(int minutes)
        {
            if (minutes <= 0)
            {
                return "0 mins";
            }

            if (minutes < 60)
            {
                return minutes == 1 ? "1 min" : $"{minutes} mins";
            }

            var hours = minutes / 60;
            var remainder = minutes % 60;

            var hourText = hours == 1 ? "1 hr" : $"{hours} hrs";
            if (remainder == 0)
            {
                return hourText;
            }

            var minText = remainder == 1 ? "1 min" : $"{remainder} mins";
            return hourText + " " + minText;
        }

        /// <summary>
        /// Summary line first, then one line per category. TrimEnd removes the trailing line break.
        /// </summary>
        private string BuildPlainText()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine(OverallSummaryText);

            if (HasCategoryBreakdown)
            {
                foreach (var category in _categories)
                {
                    builder.AppendLine(category.DisplayText);
                }
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Bold summary line followed by one bullet per category row.
        /// </summary>
        private string BuildMarkdown()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("**").Append(OverallSummaryText).AppendLine("**");

            if (HasCategoryBreakdown)
            {
                foreach (var category in _categories)
                {
                    builder.Append("- ").Append(category.DisplayText).AppendLine();
                }
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// A header, three Overall rows and one Category row per entry. The duration text is always
        /// quoted, while category names are quoted only when needed.
        /// </summary>
        private string BuildCsv()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("Section,Name,DurationMinutes,DurationText");
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Overall,Tasks,{0},\"{1}\"", TaskMinutes, FormatDuration(TaskMinutes)));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Overall,Meetings,{0},\"{1}\"", MeetingMinutes, FormatDuration(MeetingMinutes)));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Overall,Commute,{0},\"{1}\"", CommuteMinutes, FormatDuration(CommuteMinutes)));

            if (HasCategoryBreakdown)
            {
                foreach (var category in _categories)
                {
                    builder.Append("Category,")
                        .Append(EscapeCsvValue(category.Name))
                        .Append(',')
                        .Append(category.TotalMinutes)
                        .Append(",\"")
                        .Append(category.DurationText)
                        .AppendLine("\"");
                }
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Summary paragraph plus an unordered list of categories. Every text value is
        /// HTML-encoded, and the list is emitted only when a breakdown exists.
        /// </summary>
        private string BuildHtml()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("<p>").Append(WebUtility.HtmlEncode(OverallSummaryText)).AppendLine("</p>");

            if (HasCategoryBreakdown)
            {
                builder.AppendLine("<ul>");
                foreach (var category in _categories)
                {
                    builder.Append("  <li><span class=\"category-name\">")
                        .Append(WebUtility.HtmlEncode(category.Name))
                        .Append("</span>: <span class=\"category-duration\">")
                        .Append(WebUtility.HtmlEncode(category.DurationText))
                        .AppendLine("</span></li>");
                }
                builder.AppendLine("</ul>");
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// An empty value becomes a quoted empty field. A value containing a quote, comma or
        /// newline is wrapped in quotes with inner quotes doubled, so Travel, local becomes
        /// "Travel, local".
        /// </summary>
        private static string EscapeCsvValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            if (value.Contains('"') || value.Contains(',') || value.Contains('\n'))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>
        /// Mutable per-category accumulator used only while Create runs, then turned into an
        /// immutable row.
        /// </summary>
        private sealed class CategoryAggregate
        {
            public CategoryAggregate(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public int Minutes { get; set; }

            public Brush? Brush { get; private set; }

            public Brush? BorderBrush { get; private set; }

            /// <summary>
            /// A task's brush is preferred over an appointment's, and an unresolved brush becomes
            /// the shared transparent one. A transparent fill gets the default category border; a
            /// coloured fill gets a transparent border.
            /// </summary>
            public void UpdateBrush(OutlookTask task, OutlookAppointment appointment)
            {
                if (Brush != null && BorderBrush != null)
                {
                    return;
                }

                Brush? brush = null;
                if (task != null)
                {
                    brush = CategoryBrushHelper.ResolveBrush(task);
                }
                else if (appointment != null)
                {
                    brush = CategoryBrushHelper.ResolveBrush(appointment);
                }

                if (brush == null)
                {
                    brush = CategoryBrushHelper.TransparentCategoryBrush;
                }

                Brush = brush;
                var isTransparent = ReferenceEquals(brush, CategoryBrushHelper.TransparentCategoryBrush);
                BorderBrush = isTransparent ? CategoryBrushHelper.DefaultCategoryBorderBrush : Brushes.Transparent;
            }

            /// <summary>
            /// The null fallbacks cover an aggregate whose UpdateBrush never ran.
            /// </summary>
            public CategoryTimesheetSummaryViewModel ToViewModel()
            {
                return new CategoryTimesheetSummaryViewModel(
                    Name,
                    Minutes,
                    Brush ?? CategoryBrushHelper.TransparentCategoryBrush,
                    BorderBrush ?? CategoryBrushHelper.DefaultCategoryBorderBrush);
            }
        }
    }

    /// <summary>
    /// One category row of a day summary. A blank name becomes "Uncategorized" and negative minutes
    /// become zero.
    /// </summary>
    internal sealed class CategoryTimesheetSummaryViewModel
    {
        public CategoryTimesheetSummaryViewModel(
            string name,
            int minutes,
            Brush indicatorBrush,
            Brush borderBrush)
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Uncategorized" : name;
            TotalMinutes = Math.Max(0, minutes);
            IndicatorBrush = indicatorBrush ?? CategoryBrushHelper.TransparentCategoryBrush;
            IndicatorBorderBrush = borderBrush ?? CategoryBrushHelper.DefaultCategoryBorderBrush;
        }

        public string Name { get; }

        public int TotalMinutes { get; }

        public Brush IndicatorBrush { get; }

        public Brush IndicatorBorderBrush { get; }

        /// <summary>
        /// A 1-pixel border is used only when the indicator is the shared transparent brush,
        /// matched by reference; coloured indicators are borderless.
        /// </summary>
        public Thickness IndicatorBorderThickness
            => ReferenceEquals(IndicatorBrush, CategoryBrushHelper.TransparentCategoryBrush)
                ? new Thickness(1)
                : new Thickness(0);

        public string DurationText => FormatDuration(TotalMinutes);

        public string DisplayText => Name + ": " + DurationText;

        /// <summary>
        /// Same formatting rules as the day summary's durations, so category and overall texts
        /// match.
        /// </summary>
        private static string FormatDuration(int minutes)
        {
            if (minutes <= 0)
            {
                return "0 mins";
            }

            if (minutes < 60)
            {
                return minutes == 1 ? "1 min" : $"{minutes} mins";
            }

            var hours = minutes / 60;
            var remainder = minutes % 60;

            var hourText = hours == 1 ? "1 hr" : $"{hours} hrs";
            if (remainder == 0)
            {
                return hourText;
            }

            var minText = remainder == 1 ? "1 min" : $"{remainder} mins";
            return hourText + " " + minText;
        }
    }

    /// <summary>
    /// Places a time label on the agenda's vertical axis.
    /// </summary>
    internal sealed class AgendaTimeMarkerViewModel
    {
        /// <summary>
        /// The label is the short time pattern of the current culture. Top is minutes since
        /// midnight times minuteHeight plus half of the spacing, with negative spacing treated as
        /// zero. For example, 09:30 with minuteHeight 1.5 and spacing 8 gives 570 × 1.5 + 4 = 859.
        /// </summary>
        public AgendaTimeMarkerViewModel(TimeSpan timeOfDay, double minuteHeight, double spacing)
        {
            Label = DateTime.Today.Add(timeOfDay).ToString("t", CultureInfo.CurrentCulture);
            var halfSpacing = Math.Max(0, spacing) / 2;
            Top = (timeOfDay.TotalMinutes * minuteHeight) + halfSpacing;
        }

        public string Label { get; }

        public double Top { get; }
    }
}
