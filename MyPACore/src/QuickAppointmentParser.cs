/*
 * Turns one line of free text into an appointment: its start, end, all-day flag, subject,
 * location, online provider, privacy flag, reminder and time zone, plus a list of spans that
 * record which piece of text was read as which field. Parse removes recognised phrases from a
 * working copy in a fixed order: online provider, private, reminder, location, a time range or
 * single times, then a time zone. Most of these are blanked with spaces of equal length rather
 * than deleted. What is left goes to QuickTaskParser for dates, account, categories and title, and
 * those dates are combined with the times read here to build an all-day multi-day, timed multi-day
 * or single-day result. Vetoes cancel any reading whose trimmed text and field they match, so that
 * text stays where it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace MyPA
{
    /// <summary>
    /// Parser for quick appointment creation text.
    /// </summary>
    public static class QuickAppointmentParser
    {
        /// <summary>
        /// Takes the local clock as the reference time and passes no vetoes.
        /// </summary>
        public static QuickAppointmentInfo Parse(string input)
        {
            return Parse(input, DateTime.Now);
        }

        /// <summary>
        /// Passes no vetoes, so every phrase the regexes recognise can be interpreted.
        /// </summary>
        public static QuickAppointmentInfo Parse(string input, DateTime now)
        {
            return Parse(input, now, null);
        }

        /// <summary>
        /// Each step below reads from and rewrites the same working string. The order matters: a
        /// phrase consumed early cannot be read again by a later step, and every step except
        /// location keeps the string length.
        /// </summary>
        public static QuickAppointmentInfo Parse(string input, DateTime now, IReadOnlyCollection<QuickTaskVeto> vetoes)
        {
            QuickAppointmentInfo info = new QuickAppointmentInfo();
            // A null input is treated as empty and takes the empty-input path below.
            string working = input ?? String.Empty;
            working = working.Trim();

            // With nothing typed, the result is an hour-long slot at the next half hour. For
            // example, a reference time of 10:07 gives 10:30 to 11:30.
            if (String.IsNullOrEmpty(working))
            {
                DateTime defaultStart = RoundUpToNearestHalfHour(now);
                info.Subject = String.Empty;
                info.Start = defaultStart;
                info.End = defaultStart.Add(DefaultDuration);
                info.AllDayEvent = false;
                return info;
            }

            Match onlineMatch = OnlineRegex.Match(working);
            // The veto is checked against the provider word alone, not the whole match with "on"
            // or "call" around it.
            if (onlineMatch.Success && !IsVetoed(vetoes, onlineMatch.Groups["p"].Value.Trim(), QuickTaskField.Online))
            {
                var onlineProvider = MyPA.Planning.OnlineMeetingProviders.FindByWord(onlineMatch.Groups["p"].Value);
                // If FindByWord returns null, the phrase is left in the working text and becomes
                // part of the subject or later reads.
                if (onlineProvider != null)
                {
                    info.OnlineProvider = onlineProvider.Key;
                    info.Spans.Add(new QuickTaskSpan
                    {
                        Field = QuickTaskField.Online,
                        Start = onlineMatch.Index,
                        Length = onlineMatch.Length,
                        Text = onlineMatch.Groups["p"].Value.Trim(),
                        Display = onlineProvider.Name + " meeting"
                    });
                    // Blanking with spaces instead of removing the text keeps later offsets in
                    // this string aligned with the spans already recorded.
                    working = ReplaceWithSpaces(working, onlineMatch.Index, onlineMatch.Length);
                }
            }

            Match privateMatch = PrivateRegex.Match(working);
            // "private" is matched only as a whole word bounded by whitespace, so "privately" is
            // not taken.
            if (privateMatch.Success && !IsVetoed(vetoes, privateMatch.Value.Trim(), QuickTaskField.Private))
            {
                info.IsPrivate = true;
                info.Spans.Add(new QuickTaskSpan
                {
                    Field = QuickTaskField.Private,
                    Start = privateMatch.Index,
                    Length = privateMatch.Length,
                    Text = privateMatch.Value.Trim(),
                    Display = "private"
                });
                working = ReplaceWithSpaces(working, privateMatch.Index, privateMatch.Length);
            }

            Match reminderMatch = ReminderRegex.Match(working);
            if (reminderMatch.Success && !IsVetoed(vetoes, reminderMatch.Value.Trim(), QuickTaskField.Reminder))
            {
                int minutes = 0;
                bool isNone = reminderMatch.Groups["none"].Success;
                // "no reminder" leaves minutes at 0. Any other value must pass
                // TryParseDurationText, otherwise the text stays untouched and ReminderMinutes is
                // not set.
                if (isNone || QuickTaskParser.TryParseDurationText(reminderMatch.Groups["v"].Value, out minutes))
                {
                    info.ReminderMinutes = minutes;
                    info.Spans.Add(new QuickTaskSpan
                    {
                        Field = QuickTaskField.Reminder,
                        Start = reminderMatch.Index,
                        Length = reminderMatch.Length,
                        Text = reminderMatch.Value.Trim(),
                        Display = minutes > 0 ? ("remind " + QuickTaskParser.DescribeDuration(minutes) + " before") : "no reminder"
                    });
                    working = ReplaceWithSpaces(working, reminderMatch.Index, reminderMatch.Length);
                }
            }

            string explicitLocation = null;
            Match locationMatch = LocationRegex.Match(working);
            // The location runs from the leftmost "at " to the end of the string, so everything
            // after it is a candidate.
            if (locationMatch.Success)
            {
                string candidate = locationMatch.Groups["loc"].Value.Trim();
                string[] candidateTokens = candidate.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Tokens from the first marker onward (#, @, ! or ~ followed by more characters)
                // are given back to the working text. For example, "lunch at Cafe Rio #food"
                // yields the location "Cafe Rio" and the working text "lunch #food".
                int markerIndex = Array.FindIndex(candidateTokens, IsMarkerToken);
                string tailAfterMarker = string.Empty;
                if (markerIndex >= 0)
                {
                    tailAfterMarker = string.Join(" ", candidateTokens.Skip(markerIndex));
                    candidate = string.Join(" ", candidateTokens.Take(markerIndex)).Trim();
                }
                // A candidate that contains any time is rejected. For example, "at 5pm" or "at 3pm
                // at office" stays in the text for the time steps.
                if (!String.IsNullOrEmpty(candidate) && !LooksLikeTimeOnly(candidate) && !IsVetoed(vetoes, candidate, QuickTaskField.Location))
                {
                    explicitLocation = candidate;
                    // Unlike the other steps, this one shortens the string. Text before the match
                    // keeps its offsets, while the given-back tail moves to just after it.
                    working = (working.Substring(0, locationMatch.Index) + " " + tailAfterMarker).Trim();
                    info.Spans.Add(new QuickTaskSpan
                    {
                        Field = QuickTaskField.Location,
                        Start = locationMatch.Index,
                        Length = locationMatch.Length,
                        Text = candidate,
                        Display = "at " + candidate
                    });
                }
            }

            Nullable<TimeSpan> startTime = null;
            Nullable<TimeSpan> endTime = null;
            string timeChipText = null;
            bool hasDateRange = false;
            bool hasExplicitTimeTokens = false;
            // timeEnd is the offset just past the last time text that was used. ReadTimeZone looks
            // for a zone starting there, and -1 means no time was read.
            int timeEnd = -1;

            // A whole-string range that looks like times ("9-12", "10-1pm") but
            // whose pieces don't form a valid range is still a time interpretation
            // the user just rejected when dismissing the times chip. Remember the
            // match so the single-time fallback below can skip it instead of
            // half-consuming it ("5-6" leaving a stray "5" to parse as 05:00).
            Match rejectedRange = null;
            Match rangeMatch = TimeRangeRegex.Match(working);
            if (rangeMatch.Success)
            {
                string rawStart = rangeMatch.Groups["start"].Value;
                string rawEnd = rangeMatch.Groups["end"].Value;
                // A range counts as times only if at least one side has am/pm or a colon. A bare
                // "5-6" is not read as times here.
                bool startLooksLikeTime = MeridianRegex.IsMatch(rawStart) || rawStart.Contains(":");
                bool endLooksLikeTime = MeridianRegex.IsMatch(rawEnd) || rawEnd.Contains(":");

                if ((startLooksLikeTime || endLooksLikeTime) && IsVetoed(vetoes, rangeMatch.Value.Trim(), QuickTaskField.StartTime))
                {
                    rejectedRange = rangeMatch;
                }
                else if (startLooksLikeTime || endLooksLikeTime)
                {
                    string normalizedStart;
                    string normalizedEnd;
                    // The end's am/pm is copied onto a bare start, so "9-11am" is parsed as 9am to
                    // 11am.
                    NormalizeRangeTokens(rawStart, rawEnd, out normalizedStart, out normalizedEnd);

                    TimeSpan parsedStart;
                    TimeSpan parsedEnd;
                    // If either side fails to parse, the range stays in the text and the
                    // single-time scan below gets a chance at it.
                    if (TryParseTime(normalizedStart, out parsedStart) && TryParseTime(normalizedEnd, out parsedEnd))
                    {
                        startTime = parsedStart;
                        endTime = parsedEnd;
                        hasExplicitTimeTokens = true;
                        hasDateRange = true;
                        timeChipText = rangeMatch.Value.Trim();
                        timeEnd = rangeMatch.Index + rangeMatch.Length;
                        working = ReplaceWithSpaces(working, rangeMatch.Index, rangeMatch.Length);
                    }
                }
            }

            if (!hasExplicitTimeTokens)
            {
                // Single times that are vetoed, or that fall inside a rejected range, are dropped
                // before the first and second matches are chosen.
                List<Match> timeMatches = SingleTimeRegex.Matches(working).Cast<Match>().Where(m => !IsVetoed(vetoes, m.Value.Trim(), QuickTaskField.StartTime)).Where(m => rejectedRange == null || m.Index >= rejectedRange.Index + rejectedRange.Length || m.Index + m.Length <= rejectedRange.Index).ToList();
                if (timeMatches.Count > 0)
                {
                    TimeSpan parsedTime;
                    if (TryParseTime(timeMatches[0].Groups["t"].Value, out parsedTime))
                    {
                        startTime = parsedTime;
                        hasExplicitTimeTokens = true;
                        timeChipText = timeMatches[0].Value.Trim();
                        // With two or more matches, timeEnd points past the second one, so in "3pm
                        // 4pm UTC" the zone is looked for after "4pm".
                        timeEnd = timeMatches[timeMatches.Count > 1 ? 1 : 0].Index + timeMatches[timeMatches.Count > 1 ? 1 : 0].Length;
                    }

                    TimeSpan secondTime;
                    // The second match becomes the end time. A third or later match is blanked
                    // below but otherwise ignored.
                    if (timeMatches.Count > 1 && TryParseTime(timeMatches[1].Groups["t"].Value, out secondTime))
                    {
                        endTime = secondTime;
                    }

                    // Every match in the list is blanked so that none of them leak into the
                    // subject.
                    foreach (Match timeMatch in timeMatches.AsEnumerable().Reverse())
                    {
                        working = ReplaceWithSpaces(working, timeMatch.Index, timeMatch.Length);
                    }
                }
            }

            // The zone is read before the task parser runs, so zone words are no longer in the
            // text it reads the title from.
            ReadTimeZone(ref working, timeEnd, info, vetoes, now);

            // The task parser gets only the date part of the reference time.
            QuickTaskInfo parsedTask = QuickTaskParser.Parse(working, now.Date, vetoes);
            info.Account = parsedTask.Account;
            info.Categories = parsedTask.Categories ?? new List<string>();
            foreach (var span in parsedTask.Spans)
            {
                // Spans with the Unknown field are not passed through to the appointment.
                if (span.Field != QuickTaskField.Unknown)
                    info.Spans.Add(span);
            }

            // The appointment day is the parsed start date, otherwise the due date, otherwise
            // today.
            DateTime appointmentDate = parsedTask.StartDate ?? parsedTask.DueDate ?? now.Date;
            DateTime appointmentEndDate = appointmentDate.Date;
            if (!parsedTask.HasDateRange && parsedTask.DueDate.HasValue)
            {
                // A single date read as a due date is still the day the appointment happens.
                DateTime dueDate = parsedTask.DueDate.Value;
                // A single due date that is later than the start date moves the day the
                // appointment happens to the due date.
                if (dueDate.Date > appointmentEndDate)
                {
                    appointmentEndDate = dueDate.Date;
                }
            }

            // A start date that carries a time of day supplies the start time when no time was
            // typed. A time of exactly midnight is treated as no time.
            if (!startTime.HasValue && parsedTask.StartDate.HasValue)
            {
                DateTime withTime = parsedTask.StartDate.Value;
                if (withTime.TimeOfDay != TimeSpan.Zero)
                {
                    startTime = withTime.TimeOfDay;
                    hasExplicitTimeTokens = true;
                }
            }
            if (!endTime.HasValue && parsedTask.DueDate.HasValue)
            {
                DateTime withTime = parsedTask.DueDate.Value;
                if (withTime.TimeOfDay != TimeSpan.Zero)
                {
                    endTime = withTime.TimeOfDay;
                    hasExplicitTimeTokens = true;
                }
            }

            // When no time was found anywhere, the appointment starts at 09:00.
            if (!startTime.HasValue)
            {
                startTime = DefaultStartTime;
            }

            // A range end date exists only when the task parser reported a date range and a due
            // date.
            DateTime? rangeEndDate = parsedTask.HasDateRange && parsedTask.DueDate.HasValue
                ? (DateTime?)parsedTask.DueDate.Value.Date
                : null;
            if (rangeEndDate.HasValue && rangeEndDate.Value > appointmentEndDate)
            {
                // With no times, a multi-day range becomes an all-day event whose End is the day
                // after the last day. For example, the 3rd to the 5th gives 3rd 00:00 to 6th
                // 00:00.
                if (!hasExplicitTimeTokens)
                {
                    info.Subject = ResolveSubject(input, parsedTask);
                    info.Start = appointmentEndDate;
                    info.End = rangeEndDate.Value.AddDays(1);
                    info.AllDayEvent = true;
                    info.Location = String.IsNullOrWhiteSpace(explicitLocation)
                        ? null
                        : explicitLocation;
                    info.HasExplicitTime = false;
                    AddTimeSpanChip(info, timeChipText, info.Start, info.End, false, true);
                    info.Spans.Sort((a, b) => a.Start.CompareTo(b.Start));
                    return info;
                }
                // A timed multi-day range starts on the first day and ends on the last day, at the
                // end time or at the start time plus an hour.
                DateTime rangeStart = appointmentEndDate.Add(startTime.Value);
                DateTime rangeEnd = rangeEndDate.Value.Add(endTime ?? startTime.Value.Add(DefaultDuration));
                // If the end is not after the start, the appointment falls back to one hour from
                // the start.
                if (rangeEnd <= rangeStart)
                {
                    rangeEnd = rangeStart.Add(DefaultDuration);
                }

                info.Subject = ResolveSubject(input, parsedTask);
                info.Start = rangeStart;
                info.End = rangeEnd;
                info.Location = String.IsNullOrWhiteSpace(explicitLocation)
                    ? null
                    : explicitLocation;
                info.HasExplicitTime = true;
                AddTimeSpanChip(info, timeChipText, rangeStart, rangeEnd, true, true);
                info.Spans.Sort((a, b) => a.Start.CompareTo(b.Start));
                return info;
            }

            // Single-day case: the start time is placed on the resolved appointment day.
            DateTime resolvedStart = appointmentEndDate.Add(startTime.Value);
            DateTime resolvedEnd;

            if (endTime.HasValue)
            {
                resolvedEnd = appointmentEndDate.Add(endTime.Value);
                // An end time at or before the start, as in "3pm to 2pm", gives 15:00 to 16:00
                // instead.
                if (resolvedEnd <= resolvedStart)
                {
                    resolvedEnd = resolvedStart.Add(DefaultDuration);
                }
            }
            else if (parsedTask.DurationMinutes.HasValue && parsedTask.DurationMinutes.Value > 0)
            {
                resolvedEnd = resolvedStart.Add(TimeSpan.FromMinutes(parsedTask.DurationMinutes.Value));
            }
            else if (hasDateRange && parsedTask.DueDate.HasValue)
            {
                if (parsedTask.DueDate.Value.Date > appointmentEndDate)
                {
                    DateTime dueEndDate = parsedTask.DueDate.Value.Date;
                    resolvedEnd = dueEndDate.Add(resolvedStart.TimeOfDay);
                    if (resolvedEnd <= resolvedStart)
                    {
                        resolvedEnd = resolvedStart.Add(DefaultDuration);
                    }
                }
                else
                {
                    resolvedEnd = resolvedStart.Add(DefaultDuration);
                }
            }
            else
            {
                resolvedEnd = resolvedStart.Add(DefaultDuration);
            }

            info.Subject = ResolveSubject(input, parsedTask);
            info.Start = resolvedStart;
            info.End = resolvedEnd;
            info.Location = String.IsNullOrWhiteSpace(explicitLocation)
                ? null
                : explicitLocation;
            info.HasExplicitTime = hasExplicitTimeTokens;
            info.AllDayEvent = false;

            AddTimeSpanChip(info, timeChipText, resolvedStart, resolvedEnd, hasExplicitTimeTokens, false);
            info.Spans.Sort((a, b) => a.Start.CompareTo(b.Start));
            return info;
        }

        /// <summary>
        /// The location pattern is greedy to the end of the string and ignores case.
        /// </summary>
        private static readonly Regex LocationRegex = new Regex(@"\bat\s+(?<loc>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The start and end are each an hour, optionally with minutes and am/pm. They are joined
        /// by a dash, en dash, "to", "until" or "till".
        /// </summary>
        private static readonly Regex TimeRangeRegex = new Regex(@"\b(?<start>\d{1,2}(?::\d{2})?\s*(?:am|pm)?)\s*(?:-|–|to|until|till)\s*(?<end>\d{1,2}(?::\d{2})?\s*(?:am|pm)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Three forms are accepted: hour:minutes with optional am/pm, hour.minutes with am/pm, and
        /// hour with am/pm. A leading "at " is part of the match, so it is blanked along with the
        /// time. A bare number is not matched.
        /// </summary>
        private static readonly Regex SingleTimeRegex = new Regex(@"\b(?:at\s+)?(?<t>\d{1,2}:\d{2}\s*(?:am|pm)?\b|\d{1,2}\.\d{2}\s*(?:am|pm)\b|\d{1,2}\s*(?:am|pm)\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex MeridianRegex = new Regex(@"(am|pm)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Optional lead-in words ("on", "via") and trailing words ("call", "meeting") are part of
        /// the match, so they are removed with the provider. Longer names come before their shorter
        /// forms, so "skype for business" is taken whole rather than as "skype".
        /// </summary>
        private static readonly Regex OnlineRegex = new Regex(@"(?<!\S)(?:(?:on|via|over|by|through)\s+)?(?<p>microsoft teams|ms teams|teams|zoom|cisco webex|webex|google meet|gmeet|skype for business|skype|gotomeeting|goto meeting|goto)(?:\s+(?:call|meeting|video))?(?!\S)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex PrivateRegex = new Regex(@"(?<!\S)private(?!\S)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A reminder is either "no reminder", or "remind", "reminder" or "alert" with an optional
        /// "me" and a value. The value can be a number with a unit, a form like "1h30m", or a bare
        /// number, followed by an optional "before".
        /// </summary>
        private static readonly Regex ReminderRegex = new Regex(@"(?<!\S)(?:(?<none>no\s+reminder)|(?:remind(?:er)?|alert)(?:\s+me)?\s+(?<v>\d+(?:\.\d+)?\s*(?:m|min|mins|minute|minutes|h|hr|hrs|hour|hours|d|day|days)\b|\d+h\d*m?\b|\d+\b)(?:\s+before)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly TimeSpan DefaultStartTime = TimeSpan.FromHours(9);
        private static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Returns the task parser's trimmed title, or failing that the whole trimmed original
        /// input, including any text that was read as fields.
        /// </summary>
        private static string ResolveSubject(string input, QuickTaskInfo parsedTask)
        {
            if (!String.IsNullOrWhiteSpace(parsedTask.Title))
            {
                return parsedTask.Title.Trim();
            }

            if (!String.IsNullOrWhiteSpace(input))
            {
                return input.Trim();
            }

            return String.Empty;
        }

        /// <summary>
        /// Adds a chip describing the resolved times. It has zero start and length, so it marks no
        /// text in the box. No chip is added for a single day with no explicit time.
        /// </summary>
        private static void AddTimeSpanChip(QuickAppointmentInfo info, string timeText, DateTime start, DateTime end, bool hasAnyTime, bool isMultiDay)
        {
            if (isMultiDay)
            {
                // An all-day End is the day after the last day, so the chip steps back one day to
                // show the last day itself.
                DateTime displayEnd = hasAnyTime ? end : end.AddDays(-1);
                info.Spans.Add(new QuickTaskSpan
                {
                    Field = QuickTaskField.StartTime,
                    Start = 0,
                    Length = 0,
                    Text = timeText ?? FormatSpanDate(start),
                    Display = hasAnyTime
                        ? (FormatSpanDate(start) + " " + FormatSpanTime(start) + " – " + FormatSpanDate(displayEnd) + " " + FormatSpanTime(end))
                        : ("all day, " + FormatSpanDate(start) + " – " + FormatSpanDate(displayEnd))
                });
            }
            else if (hasAnyTime)
            {
                info.Spans.Add(new QuickTaskSpan
                {
                    Field = QuickTaskField.StartTime,
                    Start = 0,
                    Length = 0,
                    Text = timeText ?? FormatSpanTime(start),
                    Display = end.TimeOfDay != start.TimeOfDay
                        ? (FormatSpanTime(start) + " – " + FormatSpanTime(end))
                        : ("from " + FormatSpanTime(start))
                });
            }
        }

        private static string FormatSpanDate(DateTime value)
        {
            // Both formatters use the current culture, so day and month names follow the user's
            // locale.
            return value.ToString("ddd dd MMM", CultureInfo.CurrentCulture);
        }

        private static string FormatSpanTime(DateTime value)
        {
            return value.ToString("HH:mm", CultureInfo.CurrentCulture);
        }

        private static bool IsVetoed(IReadOnlyCollection<QuickTaskVeto> vetoes, string text, QuickTaskField field)
        {
            // A null veto collection vetoes nothing.
            return vetoes != null && vetoes.Any(v => v.Matches(text, field));
        }

        /// <summary>
        /// \G ties the match to the position passed in, so the zone must follow the time after
        /// whitespace only. The zone can be a UTC or GMT offset, or one or two words with an
        /// optional "time".
        /// </summary>
        private static readonly Regex ZoneAfterTime = new Regex(@"\G\s+(?<z>(?:utc|gmt)\s*[+-]\s*\d{1,2}(?::?\d{2})?|[A-Za-z]+(?:\s+[A-Za-z]+)?(?:\s+time\b)?)(?=\s|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A single word, optionally followed by "time", tried at the same position when the wider
        /// form is not accepted.
        /// </summary>
        private static readonly Regex ZoneFirstWordAfterTime = new Regex(@"\G\s+(?<z>[A-Za-z]+(?:\s+time\b)?)(?=\s|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A one- or two-word phrase ending in "time", found anywhere and bounded by whitespace.
        /// </summary>
        private static readonly Regex ZoneNamed = new Regex(@"(?<!\S)(?<z>[A-Za-z]+(?:\s+[A-Za-z]+)?\s+time)(?!\S)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Pulls a time-zone phrase out of the leftover text and resolves it to a
        /// <see cref="TimeZoneInfo"/>. A zone written immediately after the time (the
        /// common "9:30 UTC") is preferred, then "US Eastern time" anywhere in the text,
        /// then the first zone word after the time ("9:30 pst"). Skipped entirely when
        /// the whole phrase has been marked as text to leave alone.
        /// </summary>
        private static void ReadTimeZone(ref string working, int timeEnd, QuickAppointmentInfo info, IReadOnlyCollection<QuickTaskVeto> vetoes, DateTime now)
        {
            int zoneIndex = -1;
            int zoneLength = 0;
            string zoneText = null;

            // With no time read, timeEnd is -1 and only the named-phrase scan below runs. The
            // upper bound keeps Match from throwing on a position past the end.
            if (timeEnd >= 0 && timeEnd <= working.Length)
            {
                // Immediately after the time is unambiguous ("9:30 UTC"), so accept any
                // zone-looking word there.
                Match adjacent = ZoneAfterTime.Match(working, timeEnd);
                // The regex only finds words that look like a zone. IsZoneWord decides whether
                // they name one.
                if (adjacent.Success && TimeZoneNames.IsZoneWord(adjacent.Groups["z"].Value))
                {
                    zoneIndex = adjacent.Groups["z"].Index;
                    zoneLength = adjacent.Groups["z"].Length;
                    zoneText = adjacent.Groups["z"].Value;
                }
                else
                {
                    // Just after the time, "HH:mm word" reads as a time zone rather than a
                    // task association, so a single word here is taken to be the zone
                    // ("9:30 pst"). A two word phrase is already matched above, this
                    // single word form is a fallback when the zone is unknown.
                    Match single = ZoneFirstWordAfterTime.Match(working, timeEnd);
                    if (single.Success && TimeZoneNames.IsZoneWord(single.Groups["z"].Value))
                    {
                        zoneIndex = single.Groups["z"].Index;
                        zoneLength = single.Groups["z"].Length;
                        zoneText = single.Groups["z"].Value;
                    }
                }
            }

            if (zoneText == null)
            {
                // A two (or more) word name anywhere, "US Eastern time". A single word is
                // only trusted next to the time, so this phrase form is scanned on its own
                // and may find a zone the adjacent forms missed.
                foreach (Match match in ZoneNamed.Matches(working))
                {
                    Group candidate = match.Groups["z"];
                    if (TimeZoneNames.IsZoneWord(candidate.Value))
                    {
                        zoneIndex = candidate.Index;
                        zoneLength = candidate.Length;
                        zoneText = candidate.Value;
                        break;
                    }

                    // If the whole phrase is not accepted, the first word is dropped and the rest
                    // is tried if it still has two or more words. For example, "with Eastern time"
                    // is retried as "Eastern time".
                    int multiWordBreak = candidate.Value.IndexOf(' ');
                    if (multiWordBreak >= 0)
                    {
                        int endBreak = multiWordBreak;
                        while (endBreak < candidate.Value.Length && candidate.Value[endBreak] == ' ') endBreak++;
                        string rest = candidate.Value.Substring(endBreak);
                        if (rest.IndexOf(' ') > 0 && TimeZoneNames.IsZoneWord(rest))
                        {
                            zoneIndex = candidate.Index + endBreak;
                            zoneLength = rest.Length;
                            zoneText = rest;
                            break;
                        }
                    }
                }
            }

            // A vetoed zone phrase is left in the text and no zone is set.
            if (zoneText == null || IsVetoed(vetoes, zoneText.Trim(), QuickTaskField.TimeZone))
            {
                return;
            }

            TimeZoneInfo zone = TimeZoneNames.Resolve(zoneText);
            if (zone == null)
            {
                // A name nothing matched, "9:30 xyz". Leave it in the subject rather
                // than dropping it, so the user can see what was not understood.
                return;
            }

            // The short name is taken at the reference time, so it can differ with daylight
            // saving.
            info.TimeZoneId = zone.Id;
            info.Spans.Add(new QuickTaskSpan
            {
                Field = QuickTaskField.TimeZone,
                Start = zoneIndex,
                Length = zoneLength,
                Text = zoneText.Trim(),
                Display = TimeZoneNames.ShortName(zone, now) + " · " + TimeZoneNames.LabelFor(zone)
            });
            // Blanking happens only after the zone has resolved, so unresolved phrases stay in the
            // text for the subject.
            working = ReplaceWithSpaces(working, zoneIndex, zoneLength);
        }

        /// <summary>
        /// A marker is a token that starts with #, @, ! or ~ and has at least one more character. A
        /// lone "#" does not count.
        /// </summary>
        private static bool IsMarkerToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            char first = token[0];
            return (first == '#' || first == '@' || first == '!' || first == '~') && token.Length > 1;
        }

        /// <summary>
        /// The end's am/pm is added only when the start has neither am/pm nor a colon. So
        /// "9:30-11am" keeps "9:30" as it is, and "10-11pm" becomes "10pm" and "11pm".
        /// </summary>
        private static void NormalizeRangeTokens(string startToken, string endToken, out string normalizedStart, out string normalizedEnd)
        {
            normalizedStart = startToken?.Trim() ?? String.Empty;
            normalizedEnd = endToken?.Trim() ?? String.Empty;

            string endMeridian = GetMeridian(normalizedEnd);
            if (!String.IsNullOrEmpty(endMeridian) && String.IsNullOrEmpty(GetMeridian(normalizedStart)) && !normalizedStart.Contains(":"))
            {
                normalizedStart = normalizedStart + endMeridian;
            }
        }

        private static string ReplaceWithSpaces(string source, int index, int length)
        {
            // An empty or out-of-range span returns the source unchanged instead of throwing.
            if (length <= 0 || index < 0 || index + length > source.Length)
            {
                return source;
            }

            // The replacement has the same length, so every other offset in the string stays
            // valid.
            return source.Remove(index, length).Insert(index, new string(' ', length));
        }

        /// <summary>
        /// The token is tried in this order: current culture, invariant culture, a bare hour, and
        /// finally a TimeSpan. The first success wins.
        /// </summary>
        private static bool TryParseTime(string token, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            if (String.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            token = token.Trim();
            // "9.30pm" becomes "9:30pm" so the date parsers accept the dotted form.
            token = Regex.Replace(token, @"^(\d{1,2})\.(\d{2})", "$1:$2");
            DateTime parsed;
            if (DateTime.TryParse(token, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out parsed))
            {
                time = parsed.TimeOfDay;
                return true;
            }

            if (DateTime.TryParse(token, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out parsed))
            {
                time = parsed.TimeOfDay;
                return true;
            }

            // A bare number is an hour of the day, not a count of days.
            int bareHour;
            // NumberStyles.None accepts digits only, with no sign or spaces. For example, "14"
            // gives 14:00, and "24" is rejected by the check below.
            if (int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out bareHour))
            {
                if (bareHour > 23)
                {
                    return false;
                }

                time = TimeSpan.FromHours(bareHour);
                return true;
            }

            TimeSpan spanParsed;
            if (TimeSpan.TryParse(token, CultureInfo.InvariantCulture, out spanParsed))
            {
                time = spanParsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first "am" or "pm" found anywhere in the token, in lower case, or null if
        /// there is none.
        /// </summary>
        private static string GetMeridian(string token)
        {
            if (String.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            Match match = MeridianRegex.Match(token);
            if (!match.Success)
            {
                return null;
            }

            return match.Value.ToLowerInvariant();
        }

        private static bool LooksLikeTimeOnly(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            // IsMatch searches rather than anchoring, so a time anywhere in the text is enough to
            // return true.
            return TimeRangeRegex.IsMatch(trimmed) || SingleTimeRegex.IsMatch(trimmed);
        }

        /// <summary>
        /// Rounds up to the next :00 or :30 and drops seconds. For example, 10:07 becomes 10:30,
        /// 10:45 becomes 11:00, and 23:45 rolls over to 00:00 the next day through AddMinutes.
        /// </summary>
        private static DateTime RoundUpToNearestHalfHour(DateTime value)
        {
            int minute = value.Minute;
            int remainder = minute % 30;
            if (remainder == 0)
            {
                return new DateTime(value.Year, value.Month, value.Day, value.Hour, minute, 0);
            }

            DateTime withOffset = value.AddMinutes(30 - remainder);
            return new DateTime(withOffset.Year, withOffset.Month, withOffset.Day, withOffset.Hour, withOffset.Minute, 0);
        }
    }

    /// <summary>
    /// A matched token or phrase in the quick appointment text box.
    /// </summary>
    public sealed class QuickTaskSpan
    {
        public QuickTaskField Field { get; set; }
        /// <summary>
        /// Start and Length are offsets into the working text at the moment the span was found.
        /// Zero length marks a summary chip that covers no text.
        /// </summary>
        public int Start { get; set; }
        public int Length { get; set; }
        public string Text { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// Alternatives defaults to an empty array, so readers need not check for null.
        /// </summary>
        public IReadOnlyList<QuickTaskField> Alternatives { get; set; } = new QuickTaskField[0];

        public override string ToString()
        {
            return Field + ": " + Text;
        }
    }

    /// <summary>
    /// A phrase the user has rejected on the command line.
    ///
    /// An alternative interpretation the parser might produce for a matching phrase is suppressed,
    /// so the phrase stays in the subject. When a field is given, only that interpretation is
    /// suppressed and the others still apply.
    /// </summary>
    public sealed class QuickTaskVeto
    {
        public QuickTaskVeto(string text, QuickTaskField? field = null)
        {
            // A null text is stored as empty, so Matches never compares against null.
            Text = text ?? String.Empty;
            Field = field;
        }

        public string Text { get; }
        public QuickTaskField? Field { get; }

        /// <summary>
        /// A veto matches when the text is equal, ignoring case under the current culture, and
        /// either no field is set or the field is the same. Callers pass trimmed text, so spacing
        /// inside the phrase has to match exactly.
        /// </summary>
        public bool Matches(string candidateText, QuickTaskField candidateField)
        {
            if (!String.Equals(Text, candidateText, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            return !Field.HasValue || Field.Value == candidateField;
        }

        public override string ToString()
        {
            // Shows the field prefix only when the veto is limited to one field.
            return Field.HasValue ? Field + ": " + Text : Text;
        }
    }
}
