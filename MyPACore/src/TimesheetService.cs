/*
 * Builds one day's timesheet from the planner's appointment feed and its work log, turning each
 * source item into a TimesheetSegment and then deriving flags, roll-ups and totals. BuildDay
 * drives the flow: appointments are filtered by account, Work session windows are taken from them,
 * excluded blocks are dropped, meetings and other day blocks become segments, and all-day segments
 * move to their own list. WorkLog entries add task, triage, planning and extra-time segments. The
 * merged timeline is sorted, flagged for missing categories and overlaps, grouped into task,
 * meeting and category summaries, and then shaped into a day bar. Flags are set on the segment
 * objects themselves, so the returned segments and the summaries hold the same flagged instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MyPA.Planning;
using MyPACore.Properties;

namespace MyPA
{
    /// <summary>
    /// Turns a day's <see cref="OutlookAppointment"/>s and MyPA <see cref="WorkLogEntry"/>s into a
    /// looked-together timesheet (a list of <see cref="TimesheetSegment"/>). This is the analysis /
    /// view-model layer for the Timesheet Week / Day Detail screens.
    ///
    /// Read-only and GUI-free: no Outlook Explorer, no writebacks, no transition logic. It builds on the
    /// existing read-only <see cref="Planner.GetTimesheetAppointments"/> feed (Planning plus Auto
    /// blocks) and the local WorkLog store.
    /// </summary>
    public sealed class TimesheetService
    {
        /// <summary>
        /// Bucket that AllocateCategories uses when a segment has no usable categories; it appears
        /// verbatim as a category name in both category summaries.
        /// </summary>
        private static readonly string UncategorizedLabel = "Uncategorised";
        /// <summary>
        /// Fallback lunch marker for IsLunchTitle; a raw title must start with it, compared
        /// ordinally.
        /// </summary>
        private static readonly string LunchEmoji = "🥪";
        /// <summary>
        /// Leading markers that StripTaskPrefix removes; they can be stacked and in any order.
        /// </summary>
        private static readonly string[] TaskPrefixTokens =
        {
            "✅",
            "⏱",
            "🧭",
            "📧",
            "🥪"
        };

        /// <summary>
        /// Planner passed to the constructor; when it is null, ActivePlanner falls back to
        /// Planner.Singleton.
        /// </summary>
        private readonly Planner _given;

        public TimesheetService(Planner planner = null)
        {
            _given = planner;
        }

        /// <summary>
        /// Resolved on every access rather than cached, so a service built without a planner
        /// follows whatever Planner.Singleton holds at call time; callers use ?. and treat a null
        /// planner as having no data.
        /// </summary>
        private Planner ActivePlanner => _given ?? Planner.Singleton;

        /// <summary>
        /// The main entry point: build everything the Day Detail screen (and, in v1, the Week screen)
        /// needs for one day.
        /// </summary>
        /// <param name="date">The local calendar day to build.</param>
        public TimesheetDayResult BuildDay(DateTime date, TimesheetFilterOptions options = null)
        {
            // Settings are read on every call; explicit options replace the saved filters
            // completely rather than being merged with them.
            TimesheetSettings timesheetSettings = TimesheetSettings.FromSettings(Settings.Default);
            TimesheetFilterOptions filters = options ?? TimesheetFilterOptions.FromSettings(timesheetSettings);
            // The day is the half-open range [dayStart, dayEnd): for a date at 14:30, dayStart is
            // 00:00 that day and dayEnd is 00:00 the next day, so an appointment ending exactly at
            // midnight does not touch the following day.
            DateTime dayStart = date.Date;
            DateTime dayEnd = dayStart.AddDays(1);

            // 1. Read-only inputs (day blocks, meetings, and Work session windows).
            IReadOnlyList<OutlookAppointment> appointments = FilterAppointmentsByAccount(
                ActivePlanner?.GetTimesheetAppointments(date) ?? new List<OutlookAppointment>(),
                filters);
            // Work windows are taken from the account-filtered list before the exclusion step,
            // because IsExcludedAppointment drops Work session blocks and they would otherwise be
            // lost.
            List<TimesheetWorkWindow> workWindows = CollectWorkWindows(appointments, dayStart, dayEnd);
            // Work locations and busy-block or Work session titles never become segments; they
            // only shaped the work windows above.
            List<OutlookAppointment> dayBlockAppointments = appointments
                .Where(a => !IsExcludedAppointment(a))
                .ToList();

            // 2. Meeting and day-block segments from Outlook appointments.
            List<TimesheetSegment> meetingSegments = BuildMeetingSegments(dayBlockAppointments, dayStart, dayEnd);
            // Meetings and other blocks are split on IsMeeting; an Auto-tagged meeting is skipped
            // by both builders, so it yields no segment at all.
            List<TimesheetSegment> otherSegments = BuildOtherSegments(dayBlockAppointments, dayStart, dayEnd);

            // All-day generated blocks (e.g. Out of Office NNN) go to a separate bar, not the main timeline.
            List<TimesheetSegment> allDaySegments = meetingSegments
                .Concat(otherSegments)
                .Where(IsAllDay)
                .ToList();
            // All-day segments are removed from the timeline lists here, so they take no part in
            // the category pass, overlap flags, summaries or totals below; they reach only the day
            // shape and the front of the result.
            meetingSegments = meetingSegments.Where(s => !IsAllDay(s)).ToList();
            otherSegments = otherSegments.Where(s => !IsAllDay(s)).ToList();

            // 3. Task segments recovered purely from the WorkLog.
            List<TimesheetSegment> taskSegments = BuildWorkLogSegments(date, filters);

            // 4. Merge, normalise categories, clip to the day, and derive flags.
            List<TimesheetSegment> all = new List<TimesheetSegment>();
            // The order in which the lists are added does not matter, because the whole list is
            // re-sorted below.
            all.AddRange(meetingSegments);
            all.AddRange(otherSegments);
            all.AddRange(taskSegments);

            // PrimaryCategory is always recomputed from OutlookCategories, overwriting anything
            // set earlier; checkpoints are exempt from the Uncategorised flag but still receive a
            // primary category.
            foreach (TimesheetSegment segment in all)
            {
                segment.PrimaryCategory = ResolvePrimaryCategory(segment.OutlookCategories);

                // Overlap detection stays in ApplyOverlapFlags; here we only flag missing categories.
                if (segment.Type != TimesheetSegmentType.Checkpoint &&
                    (segment.OutlookCategories == null || segment.OutlookCategories.Count == 0))
                {
                    segment.Flags |= TimesheetSegmentFlags.Uncategorised;
                }
            }

            // Start, then End, then title gives a deterministic order for the overlap sweep, the
            // day shape and the returned segments, even when two segments share a start time.
            all = all
                .OrderBy(s => s.Start)
                .ThenBy(s => s.End)
                .ThenBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Runs on the merged list so that a meeting overlapping a WorkLog task is detected; it
            // sets Overlap flags in place and returns the overlapping minutes for the summary.
            int overlapMinutes = ApplyOverlapFlags(all);

            // 5. Roll-ups.
            List<TimesheetTaskSummary> taskSummaries = BuildTaskSummaries(taskSegments);
            // Only timeline meeting segments from Outlook are summarised here; extra-time WorkLog
            // segments are also typed Meeting but live in taskSegments, so they enter the
            // breakdown only through the fold that follows.
            List<TimesheetMeetingSummary> meetingSummaries = BuildMeetingSummaries(meetingSegments);

            // Fold extended-time registrations (WorkLog kind=meeting) into the meeting breakdown.
            FoldExtraMeetingTime(meetingSummaries, taskSegments);
            // Category totals cover every timeline segment, including email triage, planning and
            // extra time. The item rows are built from the task and meeting roll-ups plus the
            // other blocks, so triage and planning minutes show in the totals but have no item
            // rows.
            List<TimesheetCategorySummary> categorySummaries = BuildCategorySummaries(all, filters.MultiCategoryPolicy);
            List<TimesheetCategoryItemSummary> categoryItemSummaries = BuildCategoryItemSummaries(
                taskSummaries,
                meetingSummaries,
                otherSegments,
                filters.MultiCategoryPolicy);

            // 5b. All-day bars get their primary category from their own Outlook categories.
            foreach (TimesheetSegment allDay in allDaySegments)
            {
                // All-day segments skipped the earlier category loop, so this is where they get a
                // primary category; they never receive the Uncategorised flag.
                allDay.PrimaryCategory = ResolvePrimaryCategory(allDay.OutlookCategories);
            }

            // 5. Day shape (whole-day bar: lunch, checkpoints, and gaps as grey).
            TimesheetDayShape shape = TimesheetDayShape.Build(
                all,
                date,
                filters.WorkdayStart,
                filters.WorkdayEnd,
                DateTime.Now,
                workWindows,
                allDaySegments);

            // 6. Day-level totals (computed after the shape so the gap can be folded in).
            TimesheetDaySummary summary = BuildSummary(all, shape, overlapMinutes);

            // All-day bars come first, followed by the timeline in its sorted order.
            List<TimesheetSegment> bySlot = allDaySegments.Concat(all).ToList();

            return new TimesheetDayResult
            {
                Date = dayStart,
                Segments = bySlot,
                TaskSummaries = taskSummaries,
                MeetingSummaries = meetingSummaries,
                CategorySummaries = categorySummaries,
                CategoryItemSummaries = categoryItemSummaries,
                Summary = summary,
                Shape = shape,
                WorkWindows = workWindows
            };
        }

        /// <summary>
        /// Meeting segments: a usable, non-Auto meeting appointment that touches the day becomes a segment.
        /// </summary>
        internal static List<TimesheetSegment> BuildMeetingSegments(
            IReadOnlyList<OutlookAppointment> appointments,
            DateTime dayStart,
            DateTime dayEnd)
        {
            List<TimesheetSegment> segments = new List<TimesheetSegment>();
            // A null list gives an empty result rather than an exception; the same applies to the
            // other builders.
            if (appointments == null)
            {
                return segments;
            }

            foreach (OutlookAppointment appt in appointments)
            {
                // Auto-tagged appointments are left out here, and BuildOtherSegments rejects every
                // meeting, so Auto meetings are dropped from the timesheet.
                if (appt == null || IsAutoAppointment(appt) || !appt.IsMeeting)
                {
                    continue;
                }

                DateTime start = appt.AgendaStart;
                DateTime end = appt.AgendaEnd;
                // Any appointment that intersects the half-open day is kept, and inverted or
                // zero-length ones are dropped. Start and End keep the appointment's full span:
                // one running from 23:00 the day before to 01:00 is kept with 120 minutes.
                if (end <= start || end <= dayStart || start >= dayEnd)
                {
                    continue;
                }

                List<string> categories = ParseCategories(appt.Category);
                // Minutes are rounded to a whole number with a floor of 1. For example, 20 seconds
                // gives 1 minute, and 150 seconds gives 2 minutes because Math.Round rounds a half
                // to the even number.
                int duration = (int)Math.Max(1, Math.Round((end - start).TotalMinutes));

                // The "meeting:" prefix keeps this Id distinct from the "other:" ids and WorkLog
                // ids; the raw Outlook id goes in SourceId, which later becomes the summary's
                // MeetingId.
                segments.Add(new TimesheetSegment
                {
                    Id = "meeting:" + appt.Id,
                    Start = start,
                    End = end,
                    DurationMinutes = duration,
                    Type = TimesheetSegmentType.Meeting,
                    Title = appt.Title ?? string.Empty,
                    SourceId = appt.Id,
                    OutlookCategories = categories,
                    IsExternalMeeting = appt.ExternalMeeting,
                    IsInPersonMeeting = appt.InPersonMeeting,
                    Flags = appt.AllDayEvent ? TimesheetSegmentFlags.AllDay : TimesheetSegmentFlags.None
                });
            }

            return segments;
        }

        /// <summary>
        /// Non-meeting day blocks that are not generated task blocks: Out of Office, the lunch block,
        /// checkpoints, commute anchors, and generic "Other" time.
        /// </summary>
        internal static List<TimesheetSegment> BuildOtherSegments(
            IReadOnlyList<OutlookAppointment> appointments,
            DateTime dayStart,
            DateTime dayEnd)
        {
            List<TimesheetSegment> segments = new List<TimesheetSegment>();
            if (appointments == null)
            {
                return segments;
            }

            foreach (OutlookAppointment appt in appointments)
            {
                // Every meeting is handled by BuildMeetingSegments, so only non-meeting blocks are
                // considered here.
                if (appt == null || appt.IsMeeting)
                {
                    continue;
                }

                // Auto blocks that classify as Other are treated as generated task blocks and
                // skipped, because task time comes from WorkLog entries in BuildWorkLogSegments.
                // Non-Auto blocks are always kept, whatever their classification.
                if (IsGeneratedTaskBlock(appt))
                {
                    continue;
                }

                DateTime start = appt.AgendaStart;
                DateTime end = appt.AgendaEnd;
                if (end <= start || end <= dayStart || start >= dayEnd)
                {
                    continue;
                }

                List<string> categories = ParseCategories(appt.Category);
                int duration = (int)Math.Max(1, Math.Round((end - start).TotalMinutes));

                // The Type comes from ClassifyDayBlock; external and in-person stay false because
                // those only apply to meetings.
                segments.Add(new TimesheetSegment
                {
                    Id = "other:" + appt.Id,
                    Start = start,
                    End = end,
                    DurationMinutes = duration,
                    Type = ClassifyDayBlock(appt),
                    Title = appt.Title ?? string.Empty,
                    SourceId = appt.Id,
                    OutlookCategories = categories,
                    Flags = appt.AllDayEvent ? TimesheetSegmentFlags.AllDay : TimesheetSegmentFlags.None
                });
            }

            return segments;
        }

        /// <summary>
        /// The first matching check wins, so a block that is both out-of-office and lunch by the
        /// configured rules is classified OutOfOffice; reordering these checks changes both the
        /// classification and what IsGeneratedTaskBlock skips.
        /// </summary>
        private static TimesheetSegmentType ClassifyDayBlock(OutlookAppointment appt)
        {
            if (IsOutOfOfficeAppointment(appt))
            {
                return TimesheetSegmentType.OutOfOffice;
            }

            if (IsLunchAppointment(appt))
            {
                return TimesheetSegmentType.Lunch;
            }

            if (IsCheckpointAppointment(appt))
            {
                return TimesheetSegmentType.Checkpoint;
            }

            if (IsCommuteAppointment(appt))
            {
                return TimesheetSegmentType.Commute;
            }

            return TimesheetSegmentType.Other;
        }

        /// <summary>
        /// True only for Auto-tagged blocks that match none of the named kinds.
        /// </summary>
        private static bool IsGeneratedTaskBlock(OutlookAppointment appt)
        {
            if (!IsAutoAppointment(appt))
            {
                return false;
            }

            // An Auto block that is not out-of-office, lunch, checkpoint or commute is a generated task block.
            return ClassifyDayBlock(appt) == TimesheetSegmentType.Other;
        }

        /// <summary>
        /// Task segments recovered purely from the MyPA WorkLog.
        /// </summary>
        private List<TimesheetSegment> BuildWorkLogSegments(DateTime date, TimesheetFilterOptions filters)
        {
            List<TimesheetSegment> segments = new List<TimesheetSegment>();
            // Runs before GetWorkLog for the same date; without a planner both calls are skipped,
            // and the null check below returns an empty list.
            ActivePlanner?.EnsureWorkLogCovers(date);
            IReadOnlyList<WorkLogEntry> entries = ActivePlanner?.GetWorkLog(date);
            if (entries == null)
            {
                return segments;
            }

            // Unlike FilterAppointmentsByAccount, an empty set here means no filtering. Once any
            // account is included, entries with a null or blank account map to an empty string,
            // which never matches because IncludedAccounts skips blank ids.
            HashSet<string> includedAccounts = IncludedAccounts(filters);

            foreach (WorkLogEntry entry in entries)
            {
                // Entries with zero or negative minutes add nothing and are skipped.
                if (entry == null || entry.Minutes <= 0)
                {
                    continue;
                }

                if (includedAccounts.Count > 0 && !includedAccounts.Contains(entry.AccountEntryId ?? string.Empty))
                {
                    continue;
                }

                bool isTriage = entry.Kind == WorkLogKind.Triage;
                bool isPlanning = entry.Kind == WorkLogKind.Planning;
                // Extra-time registrations (kind=meeting, or task entries whose title names a meeting)
                // attach to the meeting; other entries become task work.
                string extraTimeMeetingTitle = WorkLogExtraTime.MeetingTitleOf(entry.Title);
                // Meeting-kind entries always take this branch. Task entries take it only when
                // MeetingTitleOf returns a title, while triage and planning entries never do, even
                // if their title names a meeting.
                if (entry.Kind == WorkLogKind.Meeting
                    || (entry.Kind == WorkLogKind.Task && extraTimeMeetingTitle != null))
                {
                    // Typing these as Meeting puts their minutes into MeetingMinutes and the
                    // category totals, and FoldExtraMeetingTime later attaches them to a meeting
                    // row. The raw title is kept, even when it is null, because the fold parses it
                    // again.
                    segments.Add(new TimesheetSegment
                    {
                        Id = entry.LocalId,
                        Start = entry.Start,
                        End = entry.End,
                        DurationMinutes = entry.Minutes,
                        Title = entry.Title,
                        Type = TimesheetSegmentType.Meeting,
                        SourceId = "extra-time:" + (extraTimeMeetingTitle ?? entry.Title),
                        OutlookCategories = ParseCategories(entry.Category),
                        Flags = TimesheetSegmentFlags.ExtraTime
                            | TimesheetSegmentFlags.ActualLog
                            | (entry.Source == WorkLogSource.Manual ? TimesheetSegmentFlags.Unreflected : TimesheetSegmentFlags.None)
                    });
                    continue;
                }

                // Triage entries share the fixed key "email-triage" and planning entries share
                // "planning"; other work is keyed by normalised title and category, so entries
                // with the same trimmed title and category collapse into one task summary.
                segments.Add(new TimesheetSegment
                {
                    Id = entry.LocalId,
                    Start = entry.Start,
                    End = entry.End,
                    DurationMinutes = entry.Minutes,
                    Title = string.IsNullOrWhiteSpace(entry.Title) ? "Work" : entry.Title,
                    Type = isTriage ? TimesheetSegmentType.EmailProcessing
                        : isPlanning ? TimesheetSegmentType.Planning
                        : TimesheetSegmentType.TaskWork,
                    SourceId = isTriage ? "email-triage"
                        : isPlanning ? "planning"
                        : BuildTaskSourceId(entry.Title, entry.Category),
                    OutlookCategories = ParseCategories(entry.Category),
                    Flags = TimesheetSegmentFlags.ActualLog
                        | (entry.Source == WorkLogSource.Manual ? TimesheetSegmentFlags.Unreflected : TimesheetSegmentFlags.None)
                });
            }

            return segments;
        }

        private static bool IsAllDay(TimesheetSegment segment)
        {
            return segment != null && segment.Flags.HasFlag(TimesheetSegmentFlags.AllDay);
        }

        /// <summary>
        /// Auto detection reads the raw category string, before ParseCategories filters out
        /// generated categories.
        /// </summary>
        private static bool IsAutoAppointment(OutlookAppointment appointment)
        {
            return appointment != null && Planner.CategoriesContainAuto(appointment.Category);
        }

        private static bool IsLunchAppointment(OutlookAppointment appt)
        {
            return GeneratedBlockKinds.IsLunch(appt, Settings.Default);
        }

        private static bool IsCheckpointAppointment(OutlookAppointment appt)
        {
            return GeneratedBlockKinds.IsCheckpoint(appt, Settings.Default);
        }

        private static bool IsCommuteAppointment(OutlookAppointment appt)
        {
            return GeneratedBlockKinds.IsCommute(appt, Settings.Default);
        }

        private static bool IsOutOfOfficeAppointment(OutlookAppointment appt)
        {
            return GeneratedBlockKinds.IsOutOfOffice(appt, Settings.Default);
        }

        /// <summary>
        /// Example: the title "  Write Report " with category "Client A" gives "write report|client
        /// a"; a blank title with no category gives "untitled|".
        /// </summary>
        private static string BuildTaskSourceId(string title, string category)
        {
            string titlePart = string.IsNullOrWhiteSpace(title) ? "untitled" : title.Trim();
            string categoryPart = string.IsNullOrWhiteSpace(category) ? string.Empty : category.Trim();
            return (titlePart + "|" + categoryPart).ToLowerInvariant();
        }

        /// <summary>
        /// Takes the first run of digits only. For example, "about 45 min" gives 45 and "1h 30m"
        /// gives 1. Text with no digits, or digits too large for an int, gives 0.
        /// </summary>
        private static int ParseMinutes(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            Match match = Regex.Match(text, @"\d+");
            if (!match.Success)
            {
                return 0;
            }

            return int.TryParse(match.Value, out int minutes) ? minutes : 0;
        }

        /// <summary>
        /// The loop repeats until no token matches, so stacked markers such as "✅ ⏱ Fix bug" reduce
        /// to "Fix bug". Each removal also trims whitespace and U+FE0F selectors, so a marker
        /// followed by a variation selector still lets the next marker match.
        /// </summary>
        private static string StripTaskPrefix(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            string working = TrimLeadingDecorations(title.Trim());
            bool stripped;
            do
            {
                stripped = false;
                foreach (string prefix in TaskPrefixTokens)
                {
                    if (working.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        working = TrimLeadingDecorations(working.Substring(prefix.Length));
                        stripped = true;
                    }
                }
            }
            while (stripped);

            return working.Trim();
        }

        /// <summary>
        /// Only TaskWork segments are grouped; their SourceIds are already lowercased, so the
        /// case-insensitive grouping matches that. Title and categories come from the earliest
        /// segment. Example: 30 minutes at 09:00 and 45 minutes at 14:00 under one key give one row
        /// with 75 minutes and SlotCount 2.
        /// </summary>
        private static List<TimesheetTaskSummary> BuildTaskSummaries(IEnumerable<TimesheetSegment> segments)
        {
            List<TimesheetTaskSummary> summaries = new List<TimesheetTaskSummary>();
            if (segments == null)
            {
                return summaries;
            }

            foreach (IGrouping<string, TimesheetSegment> group in segments
                         .Where(s => s?.Type == TimesheetSegmentType.TaskWork)
                         .GroupBy(s => s.SourceId, StringComparer.OrdinalIgnoreCase))
            {
                List<TimesheetSegment> ordered = group.OrderBy(s => s.Start).ToList();
                // GroupBy never yields an empty group, so this check only guards the indexing that
                // follows.
                if (ordered.Count == 0)
                {
                    continue;
                }

                TimesheetSegment first = ordered[0];
                summaries.Add(new TimesheetTaskSummary
                {
                    TaskId = group.Key,
                    Title = first.Title,
                    TotalMinutes = ordered.Sum(s => s.DurationMinutes),
                    SlotCount = ordered.Count,
                    EarliestStart = ordered.Min(s => s.Start),
                    PrimaryCategory = ResolvePrimaryCategory(first.OutlookCategories),
                    Categories = first.OutlookCategories,
                    Segments = ordered
                });
            }

            return summaries
                .OrderBy(r => r.EarliestStart)
                .ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Produces one row per meeting segment; meetings with the same title are not merged here,
        /// and MeetingId is the Outlook appointment id.
        /// </summary>
        private static List<TimesheetMeetingSummary> BuildMeetingSummaries(IReadOnlyList<TimesheetSegment> meetings)
        {
            List<TimesheetMeetingSummary> summaries = new List<TimesheetMeetingSummary>();
            if (meetings == null)
            {
                return summaries;
            }

            foreach (TimesheetSegment meeting in meetings)
            {
                if (meeting == null)
                {
                    continue;
                }

                summaries.Add(new TimesheetMeetingSummary
                {
                    MeetingId = meeting.SourceId,
                    Title = meeting.Title,
                    Start = meeting.Start,
                    TotalMinutes = meeting.DurationMinutes,
                    PrimaryCategory = ResolvePrimaryCategory(meeting.OutlookCategories),
                    Categories = meeting.OutlookCategories,
                    Segments = new List<TimesheetSegment> { meeting },
                    IsExternalMeeting = meeting.IsExternalMeeting,
                    IsInPersonMeeting = meeting.IsInPersonMeeting
                });
            }

            return summaries
                .OrderBy(r => r.Start)
                .ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Folds extended-time registrations (Work Log kind=meeting) into the meeting breakdown:
        /// matching a meeting by title adds minutes to that row; unmatched extra time gets its own row.
        /// </summary>
        internal static void FoldExtraMeetingTime(
            List<TimesheetMeetingSummary> meetings,
            IEnumerable<TimesheetSegment> workLogSegments)
        {
            // Both lists are required, and the meeting list is changed in place, both by growing
            // rows and by adding new ones.
            if (meetings == null || workLogSegments == null)
            {
                return;
            }

            foreach (TimesheetSegment segment in workLogSegments)
            {
                if (segment == null || !segment.Flags.HasFlag(TimesheetSegmentFlags.ExtraTime))
                {
                    continue;
                }

                // The first summary whose trimmed title matches, case-insensitively, wins, and
                // rows added by earlier iterations are searched too. As a result, two unmatched
                // extra entries for the same meeting title end up combined in one new row.
                string meetingTitle = WorkLogExtraTime.MeetingTitleOf(segment.Title) ?? segment.Title;
                TimesheetMeetingSummary target = meetings.FirstOrDefault(m =>
                    string.Equals((m.Title ?? string.Empty).Trim(), meetingTitle, StringComparison.CurrentCultureIgnoreCase));
                if (target == null)
                {
                    meetings.Add(new TimesheetMeetingSummary
                    {
                        MeetingId = segment.SourceId,
                        Title = meetingTitle,
                        Start = segment.Start,
                        TotalMinutes = segment.DurationMinutes,
                        PrimaryCategory = ResolvePrimaryCategory(segment.OutlookCategories),
                        Categories = segment.OutlookCategories,
                        Segments = new List<TimesheetSegment> { segment }
                    });
                    continue;
                }

                // Example: a 30-minute meeting plus 15 minutes of extra time gives 45. The
                // Segments list is rebuilt as a copy with the extra segment appended, and a null
                // list starts from empty.
                target.TotalMinutes += segment.DurationMinutes;
                IEnumerable<TimesheetSegment> existingSegments = target.Segments;
                target.Segments = new List<TimesheetSegment>(existingSegments ?? Enumerable.Empty<TimesheetSegment>())
                {
                    segment
                };
            }
        }

        private static List<TimesheetCategorySummary> BuildCategorySummaries(
            IEnumerable<TimesheetSegment> segments,
            TimesheetMultiCategoryPolicy policy)
        {
            // Keys compare case-insensitively, so "Sales" and "sales" add into one total under
            // whichever spelling was seen first.
            Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (segments == null)
            {
                return new List<TimesheetCategorySummary>();
            }

            foreach (TimesheetSegment segment in segments)
            {
                foreach (CategoryAllocation allocation in AllocateCategories(segment, policy))
                {
                    if (!totals.ContainsKey(allocation.Category))
                    {
                        totals[allocation.Category] = 0;
                    }

                    totals[allocation.Category] += allocation.Minutes;
                }
            }

            // Largest total first, with ties broken by name. Under SplitEven, a 45-minute segment
            // in two categories adds 23 and 22 minutes.
            return totals
                .OrderByDescending(kvp => kvp.Value)
                .ThenBy(kvp => kvp.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(kvp => new TimesheetCategorySummary
                {
                    Category = kvp.Key,
                    TotalMinutes = kvp.Value
                })
                .ToList();
        }

        /// <summary>
        /// Each roll-up is wrapped in a temporary segment so AllocateCategories applies the same
        /// policy as the day totals; a task is categorised by its earliest segment's categories but
        /// allocated its full total.
        /// </summary>
        private static List<TimesheetCategoryItemSummary> BuildCategoryItemSummaries(
            IEnumerable<TimesheetTaskSummary> tasks,
            IEnumerable<TimesheetMeetingSummary> meetings,
            IEnumerable<TimesheetSegment> otherSegments,
            TimesheetMultiCategoryPolicy policy)
        {
            List<TimesheetCategoryItemSummary> rows = new List<TimesheetCategoryItemSummary>();
            if (tasks != null)
            {
                foreach (TimesheetTaskSummary task in tasks)
                {
                    IReadOnlyList<string> taskCategories = task.Categories;
                    var segment = new TimesheetSegment
                    {
                        DurationMinutes = task.TotalMinutes,
                        OutlookCategories = taskCategories,
                        PrimaryCategory = task.PrimaryCategory
                    };

                    foreach (CategoryAllocation allocation in AllocateCategories(segment, policy))
                    {
                        rows.Add(new TimesheetCategoryItemSummary
                        {
                            Category = allocation.Category,
                            ItemType = "Task",
                            Title = task.Title,
                            Minutes = allocation.Minutes,
                            SourceId = task.TaskId
                        });
                    }
                }
            }

            if (meetings != null)
            {
                foreach (TimesheetMeetingSummary meeting in meetings)
                {
                    var segment = new TimesheetSegment
                    {
                        DurationMinutes = meeting.TotalMinutes,
                        OutlookCategories = meeting.Categories,
                        PrimaryCategory = meeting.PrimaryCategory
                    };

                    foreach (CategoryAllocation allocation in AllocateCategories(segment, policy))
                    {
                        rows.Add(new TimesheetCategoryItemSummary
                        {
                            Category = allocation.Category,
                            ItemType = FormatMeetingTypeLabel(meeting.IsExternalMeeting, meeting.IsInPersonMeeting),
                            Title = meeting.Title,
                            Minutes = allocation.Minutes,
                            SourceId = meeting.MeetingId
                        });
                    }
                }
            }

            if (otherSegments != null)
            {
                foreach (TimesheetSegment seg in otherSegments)
                {
                    if (seg == null)
                    {
                        continue;
                    }

                    var segment = new TimesheetSegment
                    {
                        DurationMinutes = seg.DurationMinutes,
                        OutlookCategories = seg.OutlookCategories,
                        PrimaryCategory = seg.PrimaryCategory
                    };

                    foreach (CategoryAllocation allocation in AllocateCategories(segment, policy))
                    {
                        rows.Add(new TimesheetCategoryItemSummary
                        {
                            Category = allocation.Category,
                            ItemType = GetItemTypeLabel(seg.Type),
                            Title = seg.Title,
                            Minutes = allocation.Minutes,
                            SourceId = seg.SourceId
                        });
                    }
                }
            }

            // Rows are sorted by category, then item type, then title, so each category's items
            // appear together.
            return rows
                .OrderBy(r => r.Category, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(r => r.ItemType, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Each bucket sums DurationMinutes by type over the timeline segments, with all-day bars
        /// excluded. Because overlapping time is counted in each segment, a 60-minute meeting fully
        /// covering a 30-minute task gives TotalTrackedMinutes 90 and OverlapMinutes 30.
        /// </summary>
        private static TimesheetDaySummary BuildSummary(
            IReadOnlyList<TimesheetSegment> segments,
            TimesheetDayShape shape,
            int overlapMinutes)
        {
            TimesheetDaySummary summary = new TimesheetDaySummary();
            if (segments == null)
            {
                return summary;
            }

            summary.TaskMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.TaskWork)
                .Sum(s => s.DurationMinutes);

            summary.LunchMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.Lunch)
                .Sum(s => s.DurationMinutes);

            summary.CheckpointMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.Checkpoint)
                .Sum(s => s.DurationMinutes);
            summary.OtherMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.Other)
                .Sum(s => s.DurationMinutes);

            // Extra-time WorkLog segments are typed Meeting, so they are included in this total.
            summary.MeetingMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.Meeting)
                .Sum(s => s.DurationMinutes);

            summary.CommuteMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.Commute)
                .Sum(s => s.DurationMinutes);

            summary.OutOfOfficeMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.OutOfOffice)
                .Sum(s => s.DurationMinutes);

            summary.BufferMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.Buffer)
                .Sum(s => s.DurationMinutes);

            summary.TotalTrackedMinutes = segments.Sum(s => s.DurationMinutes);
            summary.OverlapMinutes = overlapMinutes;
            summary.EmailMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.EmailProcessing)
                .Sum(s => s.DurationMinutes);
            summary.PlanningMinutes = segments
                .Where(s => s.Type == TimesheetSegmentType.Planning)
                .Sum(s => s.DurationMinutes);
            // Unallocated = the grey gap segments that the day shape fills in around the content.
            summary.UnallocatedMinutes = shape?.GapMinutes ?? 0;
            return summary;
        }

        private static bool IsLunchTitle(string rawTitle, string strippedTitle)
        {
            // Matches when the configured title appears anywhere in the raw or prefix-stripped
            // title, ignoring case; with "Lunch" configured, "🥪 Team lunch" matches. A blank
            // setting leaves only the emoji check.
            string configured = Settings.Default.LunchApptTitle ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                if ((!string.IsNullOrWhiteSpace(rawTitle) && rawTitle.IndexOf(configured, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrWhiteSpace(strippedTitle) &&
                     strippedTitle.IndexOf(configured, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }

            return !string.IsNullOrWhiteSpace(rawTitle) && rawTitle.StartsWith(LunchEmoji, StringComparison.Ordinal);
        }

        private static string TrimLeadingDecorations(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            int start = 0;
            // Only whitespace and U+FE0F are skipped; any other character stops the scan.
            while (start < value.Length && (char.IsWhiteSpace(value[start]) || value[start] == '\uFE0F'))
            {
                start++;
            }

            return start == 0 ? value : value.Substring(start);
        }

        private static HashSet<string> IncludedAccounts(TimesheetFilterOptions filters)
        {
            HashSet<string> accounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (filters == null)
            {
                return accounts;
            }

            // Each account counts only when its flag is on and its configured entry id is not
            // blank, so an enabled account with no configured id contributes nothing.
            Add(filters.IncludePrimaryAccount, Settings.Default.PrimaryAccountEntryId);
            Add(filters.IncludeSecondaryAccount, Settings.Default.SecondaryAccountEntryId);
            Add(filters.IncludePersonalAccount, Settings.Default.PersonalAccountEntryId);

            return accounts;

            // Local function that adds to the accounts set declared above.
            void Add(bool included, string entryId)
            {
                if (included && !string.IsNullOrWhiteSpace(entryId))
                {
                    accounts.Add(entryId);
                }
            }
        }

        private static IReadOnlyList<OutlookAppointment> FilterAppointmentsByAccount(
            IReadOnlyList<OutlookAppointment> appointments,
            TimesheetFilterOptions filters)
        {
            // Null filters pass the appointments through unfiltered, and a null list becomes
            // empty.
            if (appointments == null || filters == null)
            {
                return appointments ?? Array.Empty<OutlookAppointment>();
            }

            HashSet<string> includedAccounts = IncludedAccounts(filters);
            // If no account is included, no appointments are shown at all; WorkLog entries are
            // handled the other way, where an empty set means they are unfiltered.
            if (includedAccounts.Count == 0)
            {
                return Array.Empty<OutlookAppointment>();
            }

            // Appointments without an account id are dropped whenever filtering applies.
            return appointments
                .Where(a => a != null &&
                            !string.IsNullOrWhiteSpace(a.AccountEntryId) &&
                            includedAccounts.Contains(a.AccountEntryId))
                .ToList();
        }

        private static List<TimesheetWorkWindow> CollectWorkWindows(
            IReadOnlyList<OutlookAppointment> appointments,
            DateTime dayStart,
            DateTime dayEnd)
        {
            List<TimesheetWorkWindow> windows = new List<TimesheetWorkWindow>();
            if (appointments == null)
            {
                return windows;
            }

            foreach (OutlookAppointment appt in appointments)
            {
                if (!IsWorkSessionAppointment(appt))
                {
                    continue;
                }

                // Unlike segments, windows are clipped to the day: a session from 22:00 the day
                // before to 02:00 becomes 00:00–02:00, and a window that ends up empty is dropped.
                DateTime start = appt.AgendaStart < dayStart ? dayStart : appt.AgendaStart;
                DateTime end = appt.AgendaEnd > dayEnd ? dayEnd : appt.AgendaEnd;
                if (end > start)
                {
                    windows.Add(new TimesheetWorkWindow { Start = start, End = end });
                }
            }

            return windows;
        }

        private static bool IsWorkSessionAppointment(OutlookAppointment appointment)
        {
            return appointment != null &&
                   MatchesAppointmentLabel(appointment.Title?.Trim(), Settings.Default.WorkSessionApptTitle);
        }

        internal static bool IsExcludedAppointment(OutlookAppointment appointment)
        {
            if (appointment == null)
            {
                return true;
            }

            // Work location entries are always excluded, whatever their title.
            if (appointment.IsWorkLocation)
            {
                return true;
            }

            string title = appointment.Title?.Trim();
            // Untitled appointments cannot match a label, so they are kept.
            if (string.IsNullOrWhiteSpace(title))
            {
                return false;
            }

            return MatchesAppointmentLabel(title, Settings.Default.BlockBusyApptTitle) ||
                   MatchesAppointmentLabel(title, Settings.Default.WorkSessionApptTitle);
        }

        /// <summary>
        /// The match is a case-insensitive prefix match on the trimmed label, so a label "Work"
        /// also matches "Workshop planning". A blank title or label never matches.
        /// </summary>
        private static bool MatchesAppointmentLabel(string title, string label)
        {
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(label))
            {
                return false;
            }

            string trimmedLabel = label.Trim();
            return title.Equals(trimmedLabel, StringComparison.OrdinalIgnoreCase) ||
                   title.StartsWith(trimmedLabel, StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatMeetingTypeLabel(bool isExternalMeeting, bool isInPersonMeeting)
        {
            string sharing = isExternalMeeting ? "External" : "Internal";
            string format = isInPersonMeeting ? "In-person" : "Remote";
            return $"{sharing} Meeting ({format})";
        }

        /// <summary>
        /// Types without a case here, such as Commute, EmailProcessing and Planning, fall back to
        /// the enum name.
        /// </summary>
        private static string GetItemTypeLabel(TimesheetSegmentType type)
        {
            switch (type)
            {
                case TimesheetSegmentType.Lunch:
                    return "Lunch";
                case TimesheetSegmentType.Checkpoint:
                    return "Checkpoint";
                case TimesheetSegmentType.Other:
                    return "Other";
                case TimesheetSegmentType.OutOfOffice:
                    return "Out of office";
                case TimesheetSegmentType.TaskWork:
                    return "Task";
                case TimesheetSegmentType.Meeting:
                    return "Meeting";
                default:
                    return type.ToString();
            }
        }

        /// <summary>
        /// Builds a full day shape without work windows or all-day segments and returns only its
        /// GapMinutes; BuildDay reads GapMinutes from its own shape instead.
        /// </summary>
        internal static int CalculateUnallocatedMinutes(
            IEnumerable<TimesheetSegment> segments,
            DateTime dayStart,
            TimeSpan workdayStart,
            TimeSpan workdayEnd,
            DateTime now)
        {
            // Same computation as the gap segments built by the day shape, so the summary total and the
            // grey bar segments always agree.
            return TimesheetDayShape.Build(segments, dayStart, workdayStart, workdayEnd, now, null, null).GapMinutes;
        }

        /// <summary>
        /// First pass: walking segments by start, the active list keeps those whose End is after
        /// the current Start, and any survivors overlap it, so both sides are flagged. Segments
        /// that only touch, where one ends exactly as the next starts, are removed first and are
        /// not flagged.
        /// </summary>
        private static int ApplyOverlapFlags(IReadOnlyList<TimesheetSegment> segments)
        {
            if (segments == null || segments.Count < 2)
            {
                return 0;
            }

            List<TimesheetSegment> active = new List<TimesheetSegment>();
            foreach (TimesheetSegment segment in segments.OrderBy(s => s.Start))
            {
                active.RemoveAll(a => a.End <= segment.Start);

                if (active.Count > 0)
                {
                    segment.Flags |= TimesheetSegmentFlags.Overlap;
                    foreach (TimesheetSegment other in active)
                    {
                        other.Flags |= TimesheetSegmentFlags.Overlap;
                    }
                }

                active.Add(segment);
            }

            // Sweep for the minutes where at least two segments are simultaneously active, so contiguous,
            // non-overlapping segments report no overlap.
            List<(DateTime When, int Delta)> edges = new List<(DateTime, int)>();
            foreach (TimesheetSegment s in segments)
            {
                edges.Add((s.Start, 1));
                edges.Add((s.End, -1));
            }

            // List.Sort is not stable, but edges at equal times add only zero-length intervals, so
            // the order of tied edges does not change the total.
            edges.Sort((a, b) => a.When.CompareTo(b.When));

            int total = 0;
            int activeCount = 0;
            DateTime? prev = null;
            foreach ((DateTime when, int delta) in edges)
            {
                if (prev.HasValue && activeCount > 1)
                {
                    // The interval before this edge is counted when two or more segments were
                    // active over it; each interval is rounded on its own.
                    total += (int)Math.Round((when - prev.Value).TotalMinutes);
                }

                activeCount += delta;
                prev = when;
            }

            return total;
        }

        /// <summary>
        /// Splits on ';' or ',', trims, drops generated categories, removes duplicates ignoring
        /// case (keeping the first spelling) and sorts. For example, "Beta; alpha, beta" gives
        /// ["alpha", "Beta"].
        /// </summary>
        private static List<string> ParseCategories(string categories)
        {
            if (string.IsNullOrWhiteSpace(categories))
            {
                return new List<string>();
            }

            return categories
                .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim())
                .Where(c => !string.IsNullOrEmpty(c))
                .Where(c => !OutlookProperties.IsGeneratedCategory(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Picks the alphabetically first category rather than the first listed; for lists from
        /// ParseCategories, which are already sorted, that is element 0. Null or empty input gives
        /// null.
        /// </summary>
        private static string ResolvePrimaryCategory(IReadOnlyList<string> categories)
        {
            if (categories == null || categories.Count == 0)
            {
                return null;
            }

            return categories.OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();
        }

        private static IReadOnlyList<CategoryAllocation> AllocateCategories(
            TimesheetSegment segment,
            TimesheetMultiCategoryPolicy policy)
        {
            // Segments with zero or negative minutes add nothing to any category.
            if (segment == null || segment.DurationMinutes <= 0)
            {
                return Array.Empty<CategoryAllocation>();
            }

            List<string> categories = segment.OutlookCategories?.Where(c => !string.IsNullOrWhiteSpace(c)).ToList() ?? new List<string>();
            if (categories.Count == 0)
            {
                return new[] { new CategoryAllocation(UncategorizedLabel, segment.DurationMinutes) };
            }

            if (policy == TimesheetMultiCategoryPolicy.FirstCategory)
            {
                // Prefers the segment's own PrimaryCategory, which BuildDay has already set for
                // timeline segments and which the roll-up wrappers copy.
                string category = segment.PrimaryCategory ?? ResolvePrimaryCategory(categories) ?? UncategorizedLabel;
                return new[] { new CategoryAllocation(category, segment.DurationMinutes) };
            }

            // SplitEven
            categories = categories.Distinct(StringComparer.OrdinalIgnoreCase)
                                   .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
                                   .ToList();
            int categoryCount = categories.Count;
            // Integer split with the remainder spread one minute each over the first categories:
            // 50 minutes over three categories gives 17, 17 and 16, so the parts always add up to
            // the duration.
            int baseMinutes = segment.DurationMinutes / categoryCount;
            int remainderMinutes = segment.DurationMinutes % categoryCount;

            List<CategoryAllocation> results = new List<CategoryAllocation>(categoryCount);
            for (int i = 0; i < categoryCount; i++)
            {
                int minutes = baseMinutes + (i < remainderMinutes ? 1 : 0);
                results.Add(new CategoryAllocation(categories[i], minutes));
            }

            return results;
        }

        /// <summary>
        /// Immutable pair of a category name and its share of minutes, returned by
        /// AllocateCategories.
        /// </summary>
        private readonly struct CategoryAllocation
        {
            public CategoryAllocation(string category, int minutes)
            {
                Category = category;
                Minutes = minutes;
            }

            public string Category { get; }
            public int Minutes { get; }
        }
    }
}
