/*
 * Turns a one-line task entry into a QuickTaskInfo: a title plus category, priority, account,
 * intensity, duration, recurrence, start and due dates and a reminder time, with a span recording
 * where each recognised phrase sits in the input. Parse first lifts out one quoted title and
 * splits the rest into whitespace tokens. A series of matchers then proposes scored candidates
 * over token ranges, vetoed candidates are dropped, and Resolve keeps the highest-scoring ones
 * that do not overlap. Apply writes the winners into the result, joins times to dates last, then
 * fills in or clamps start and due dates and applies "no …" clears. Tokens no winner used become
 * the title. The word lists cover English, Spanish, French and Italian, and weekday and month
 * names come from the current culture plus a few fixed ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MyPA
{
    public static class QuickTaskParser
    {
        /// <summary>
        /// Scores used by Resolve, where the higher score claims its tokens first. A marker (100)
        /// beats any date or duration over the same words, and a governed date such as "due friday"
        /// (90) beats a number-and-unit duration (85). A bare unmarked time (65) loses to nearly
        /// everything. MatchDurations adds 2 to its scores when "for" comes before, and
        /// MatchExplicitRanges gives ranges ConfRecurrence.
        /// </summary>
        private const int ConfMarker = 100;
        private const int ConfRecurrence = 95;
        private const int ConfGoverned = 90;
        private const int ConfCompoundDate = 90;
        private const int ConfPhrase = 88;
        private const int ConfDurationPair = 85;
        private const int ConfDurationToken = 80;
        private const int ConfRelativeDate = 75;
        private const int ConfAbsoluteDate = 70;
        private const int ConfTime = 65;

        /// <summary>
        /// One whitespace-separated word. Start and Length are offsets into the original input, so
        /// spans can point back at the typed text. Lower is the current-culture lowercase form that
        /// word matching reads.
        /// </summary>
        private sealed class Token
        {
            public string Text;
            public string Lower;
            public int Start;
            public int Length;
        }

        /// <summary>
        /// What a candidate stands for. Apply dispatches on it and defers Time candidates until
        /// every other kind is applied.
        /// </summary>
        private enum CandidateKind
        {
            Marker,
            Duration,
            Date,
            DateSpan,
            Time,
            Recurrence,
            Clear,
        }

        /// <summary>
        /// Which date a governing word such as "due", "start", "from" or "to" points at. None
        /// leaves the choice to Apply and ApplyTimes.
        /// </summary>
        private enum DateRole
        {
            None,
            Start,
            Due,
        }

        /// <summary>
        /// One proposed reading of the token range from TokenStart up to but not including
        /// TokenEnd. Only the value fields that suit Kind are filled: DateValue and DateEndValue
        /// for dates and spans, TimeValue for times, Minutes for durations, Number for priority and
        /// intensity levels, and Text for categories, accounts and recurrences.
        /// </summary>
        private sealed class Candidate
        {
            public CandidateKind Kind;
            public QuickTaskField Field;
            public int TokenStart;
            public int TokenEnd;
            public int Confidence;
            public DateRole Role;
            public DateTime? DateValue;
            public DateTime? DateEndValue;
            public TimeSpan? TimeValue;
            public int Minutes;
            public int Number;
            public string Text;
            /// <summary>
            /// True when the time followed an "at" word or carried am/pm. ApplyTimes drops an
            /// unmarked time when no date was found.
            /// </summary>
            public bool Marked;
            /// <summary>
            /// Filled by AttachAlternatives for winners only: the other fields that overlapping
            /// candidates proposed, best score first.
            /// </summary>
            public List<QuickTaskField> Alternatives = new List<QuickTaskField>();
        }

        /// <summary>
        /// The first quoted stretch found by FindQuotedTitle. Text leaves out the quote marks,
        /// while Start and Length include them.
        /// </summary>
        private sealed class QuotedRegion
        {
            public string Text;
            public int Start;
            public int Length;
        }

        /// <summary>
        /// Keys are concepts and values are the whole-word spellings accepted for them, compared
        /// case-insensitively by IsWord. A spelling may sit under several keys: "a" under both "a"
        /// and "to", "an" under "a" and "year", "quarter" under "quarter" and "quarterPeriod".
        /// Which reading applies therefore depends on the key the caller asks about. An unknown key
        /// matches nothing.
        /// </summary>
        private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
        {
            { "today", new[] { "today", "hoy", "aujourd'hui", "oggi" } },
            { "tomorrow", new[] { "tomorrow", "mañana", "demain", "domani" } },
            { "next", new[] { "next", "próximo", "proximo", "prochaine", "prochain", "prossimo", "prossima", "prossimi", "prossime" } },
            { "this", new[] { "this", "questo", "questa", "questi", "queste" } },
            { "in", new[] { "in", "en", "dans", "tra", "fra" } },
            { "day", new[] { "day", "days", "día", "dias", "días", "jour", "jours", "giorno", "giorni" } },
            { "week", new[] { "week", "weeks", "semana", "semanas", "semaine", "semaines", "settimana", "settimane" } },
            { "month", new[] { "month", "months", "mes", "meses", "mois", "mese", "mesi" } },
            { "due", new[] { "due", "by", "before", "vence", "échéance", "echeance", "scadenza", "entro" } },
            { "start", new[] { "start", "begin", "after", "inicio", "comienzo", "début", "debut", "inizio", "iniziare", "inizia" } },
            { "from", new[] { "from", "de", "desde", "du", "da", "dal", "dalla", "dall" } },
            { "to", new[] { "to", "til", "till", "until", "through", "a", "al", "alla", "fino" } },
            { "weekend", new[] { "weekend", "week-end" } },
            { "every", new[] { "every", "each", "cada", "chaque", "ogni" } },
            { "at", new[] { "at", "à", "alle" } },
            { "end", new[] { "end", "fin", "fine" } },
            { "of", new[] { "of" } },
            { "noon", new[] { "noon", "midday", "mediodía", "mediodia", "midi", "mezzogiorno" } },
            { "half", new[] { "half" } },
            { "quarter", new[] { "quarter" } },
            { "couple", new[] { "couple" } },
            { "hour", new[] { "hour", "hours", "hora", "horas", "heure", "heures", "ora", "ore" } },
            { "fortnight", new[] { "fortnight" } },
            { "quarterPeriod", new[] { "quarter" } },
            { "year", new[] { "year", "año", "ano", "an", "anno" } },
            { "no", new[] { "no" } },
            { "priority", new[] { "priority", "prioridad", "priorité", "priorite", "priorità", "priorita" } },
            { "work", new[] { "work" } },
            { "deep", new[] { "deep" } },
            { "light", new[] { "light" } },
            { "filler", new[] { "on", "the" } },
            { "and", new[] { "and" } },
            { "a", new[] { "a", "an" } },
            { "between", new[] { "between" } },
            { "for", new[] { "for" } }
        };

        /// <summary>
        /// Parses relative to the machine's current date, with no vetoes.
        /// </summary>
        public static QuickTaskInfo Parse(string input)
        {
            return Parse(input, DateTime.Today);
        }

        /// <summary>
        /// Same as the three-argument form, with no vetoes.
        /// </summary>
        public static QuickTaskInfo Parse(string input, DateTime today)
        {
            return Parse(input, today, null);
        }

        /// <summary>
        /// today is cut to its date part, so relative words count from midnight whatever time the
        /// passed value holds. Blank or null input returns an empty title and no fields. The Match
        /// calls only append candidates and do not read one another's results. Their order matters
        /// only when equal-scoring, equal-length candidates tie, because Resolve's stable sort
        /// keeps such ties in insertion order.
        /// </summary>
        public static QuickTaskInfo Parse(string input, DateTime today, IReadOnlyCollection<QuickTaskVeto> vetoes)
        {
            today = today.Date;
            QuickTaskInfo info = new QuickTaskInfo();
            if (string.IsNullOrWhiteSpace(input))
            {
                info.Title = string.Empty;
                return info;
            }

            string quotedTitle;
            int quoteStart;
            int quoteLength;
            // quotedTitle stays null when no usable quoted region exists; quoteStart and
            // quoteLength include the quote marks.
            List<Token> tokens = Tokenize(input, out quotedTitle, out quoteStart, out quoteLength);

            List<Candidate> candidates = new List<Candidate>();
            MatchMarkers(tokens, candidates);

            // Weekday, month, date and number parsing below follow the thread's current culture,
            // including which day starts a week.
            CultureInfo culture = CultureInfo.CurrentCulture;
            MatchRecurrence(tokens, culture, candidates);
            MatchDateSpans(tokens, culture, today, candidates);
            MatchDates(tokens, culture, today, candidates);
            MatchDurations(tokens, candidates);
            MatchTimes(tokens, culture, candidates);
            MatchClears(tokens, candidates);
            // A veto removes every candidate whose joined token text and field it matches, before
            // resolution. Those words can then still be claimed by another reading or fall through
            // to the title.
            if (vetoes != null && vetoes.Count > 0)
            {
                candidates = candidates
                    .Where(c => !vetoes.Any(v => v.Matches(TextOf(c, tokens), c.Field)))
                    .ToList();
            }

            // Resolve returns winners in input order. Apply depends on that order when it gives
            // the first plain date to the start and later ones to the due date.
            List<Candidate> winners = Resolve(candidates, tokens.Count);
            // Alternatives are attached before Apply so each span can offer the other fields its
            // words could have meant.
            AttachAlternatives(winners, candidates, tokens);
            // Apply flags each token a winner used; the unflagged tokens form the title.
            bool[] consumed = new bool[tokens.Count];
            Apply(info, winners, tokens, consumed, today);

            // A quoted title replaces the leftover words completely. The quoted text was blanked
            // before tokenizing, so none of its words could be read as dates or markers.
            if (quotedTitle != null)
            {
                info.Title = quotedTitle;
                info.Spans.Add(new QuickTaskSpan
                {
                    Field = QuickTaskField.Title,
                    Start = quoteStart,
                    Length = quoteLength,
                    Text = quotedTitle,
                    Display = quotedTitle
                });
            }
            else
            {
                // Unused tokens are rejoined with single spaces, so runs of whitespace collapse.
                // Example: "Call mum tomorrow #home" leaves "Call mum" once "tomorrow" and "#home"
                // are consumed.
                info.Title = string.Join(" ", tokens.Where((t, i) => !consumed[i]).Select(t => t.Text));
            }

            // Spans are added field by field, with times last, so sorting by offset restores
            // reading order.
            info.Spans.Sort((a, b) => a.Start.CompareTo(b.Start));
            return info;
        }

        /// <summary>
        /// Reads free text such as "1.5 hours", "2h 15m" or "45" into minutes. Each part is tried
        /// in turn as a number followed by a unit word, then as a compact d/h/m token, then, only
        /// when the text is a single part, as a bare count of minutes. A part that fits none of
        /// these fails the whole call. Example: "1.5 hours" gives round(1.5 × 60) = 90, and "2h
        /// 15m" gives 120 + 15 = 135. A zero total also fails, so "0m" returns false.
        /// </summary>
        public static bool TryParseDurationText(string text, out int minutes)
        {
            minutes = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string[] parts = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            bool any = false;
            for (int i = 0; i < parts.Length; i++)
            {
                double number;
                int unitMinutes;
                if (i + 1 < parts.Length
                    && TryParseDurationValue(parts[i], out number)
                    && TryParseDurationUnit(parts[i + 1], out unitMinutes))
                {
                    // Midpoints round away from zero, so "0.5 min" counts as 1 minute, not 0.
                    minutes += (int)Math.Round(number * unitMinutes, MidpointRounding.AwayFromZero);
                    any = true;
                    // The unit word was consumed together with the number, so skip it.
                    i++;
                    continue;
                }
                int parsed;
                if (TryParseDuration(parts[i], out parsed))
                {
                    minutes += parsed;
                    any = true;
                    continue;
                }
                double bare;
                if (parts.Length == 1 && TryParseDurationValue(parts[i], out bare))
                {
                    minutes += (int)Math.Round(bare, MidpointRounding.AwayFromZero);
                    any = true;
                    continue;
                }
                return false;
            }
            return any && minutes > 0;
        }

        /// <summary>
        /// Same text as the duration spans show, e.g. 1530 becomes "1d 1h 30m".
        /// </summary>
        public static string DescribeDuration(int minutes)
        {
            return FormatMinutes(minutes);
        }

        /// <summary>
        /// Splits on whitespace after blanking the first quoted region with spaces. Offsets are
        /// positions in the original input.
        /// </summary>
        private static List<Token> Tokenize(string input, out string quotedTitle, out int quoteStart, out int quoteLength)
        {
            quotedTitle = null;
            quoteStart = 0;
            quoteLength = 0;

            QuotedRegion quoted = FindQuotedTitle(input);
            if (quoted != null)
            {
                quotedTitle = quoted.Text;
                quoteStart = quoted.Start;
                quoteLength = quoted.Length;
                // Blanking with the same number of spaces, rather than removing the text, keeps
                // every later token offset unchanged. It also hides the quoted words from every
                // matcher.
                input = input.Remove(quoted.Start, quoted.Length).Insert(quoted.Start, new string(' ', quoted.Length));
            }

            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < input.Length)
            {
                while (i < input.Length && char.IsWhiteSpace(input[i]))
                {
                    i++;
                }
                if (i >= input.Length)
                {
                    break;
                }
                int start = i;
                while (i < input.Length && !char.IsWhiteSpace(input[i]))
                {
                    i++;
                }
                string text = input.Substring(start, i - start);
                tokens.Add(new Token
                {
                    Text = text,
                    Lower = text.ToLower(CultureInfo.CurrentCulture),
                    Start = start,
                    Length = text.Length,
                });
            }
            return tokens;
        }

        /// <summary>
        /// Looks for a quoted title. Every single-quote region in the input is tried before any
        /// double-quote one, so a later '…' wins over an earlier "…". An opening quote counts only
        /// at the start of the input or after whitespace, which stops apostrophes inside words such
        /// as don't from opening a title. Returns null when no opener has an acceptable close.
        /// </summary>
        private static QuotedRegion FindQuotedTitle(string input)
        {
            foreach (char quote in new[] { '\'', '"' })
            {
                for (int start = 0; start < input.Length; start++)
                {
                    if (input[start] != quote)
                    {
                        continue;
                    }
                    if (start > 0 && !char.IsWhiteSpace(input[start - 1]))
                    {
                        continue;
                    }
                    // A closing quote must be followed by whitespace or the end of the input;
                    // otherwise the search moves on to the next quote. Example: in Buy 'Dad's
                    // gift' tomorrow, the apostrophe in Dad's is followed by s, so the title ends
                    // at the quote after gift and reads Dad's gift.
                    int end = input.IndexOf(quote, start + 1);
                    while (end > 0 && end + 1 < input.Length && !char.IsWhiteSpace(input[end + 1]))
                    {
                        end = input.IndexOf(quote, end + 1);
                    }
                    // This opener has no acceptable close, so try the next one.
                    if (end < 0)
                    {
                        continue;
                    }
                    // Length covers both quote marks, so the blanked region and the title span
                    // include them.
                    return new QuotedRegion
                    {
                        Text = input.Substring(start + 1, end - start - 1),
                        Start = start,
                        Length = end - start + 1,
                    };
                }
            }
            return null;
        }

        private static void MatchMarkers(List<Token> tokens, List<Candidate> candidates)
        {
            // Quoted categories are offered first so they win ties with the plain "#" reading.
            MatchQuotedCategories(tokens, candidates);
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i].Text;
                if (token.Length < 1)
                {
                    continue;
                }
                if (token[0] == '#' && token.Length > 1)
                {
                    Add(candidates, CandidateKind.Marker, QuickTaskField.Category, i, i + 1, ConfMarker,
                        c => c.Text = token.Substring(1));
                }
                else if (token[0] == '!' )
                {
                    int marks = token.Count(ch => ch == '!');
                    if (token.TrimStart('!').Length == 0)
                    {
                        Add(candidates, CandidateKind.Marker, QuickTaskField.Priority, i, i + 1, ConfMarker,
                            c => c.Number = marks >= 2 ? 2 : 1);
                    }
                }
                else if (token[0] == '@' && token.Length > 1)
                {
                    Add(candidates, CandidateKind.Marker, QuickTaskField.Account, i, i + 1, ConfMarker,
                        c => c.Text = token.Substring(1));
                }
                else if (token[0] == '~' && token.Length > 1)
                {
                    int level;
                    if (int.TryParse(token.Substring(1), out level))
                    {
                        Add(candidates, CandidateKind.Marker, QuickTaskField.Intensity, i, i + 1, ConfMarker,
                            c => c.Number = level);
                    }
                }
            }
            MatchWordedLevels(tokens, candidates);
        }

        /// <summary>
        /// Reads categories written as #"two words" or #'two words', which may run across several
        /// tokens. The scan stops at the first token ending in the same quote, and if there is
        /// none, nothing is added. The opening token can close itself only when it is longer than
        /// two characters, so "#'" alone cannot.
        /// </summary>
        private static void MatchQuotedCategories(List<Token> tokens, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i].Text;
                if (token.Length < 2 || token[0] != '#')
                {
                    continue;
                }
                char quote = token[1];
                if (quote != '"' && quote != '\'')
                {
                    continue;
                }
                for (int end = i; end < tokens.Count; end++)
                {
                    string candidate = tokens[end].Text;
                    if (end == i ? candidate.Length > 2 && candidate[candidate.Length - 1] == quote
                                 : candidate.Length > 0 && candidate[candidate.Length - 1] == quote)
                    {
                        // The tokens are rejoined with single spaces, then the leading # and quote
                        // and the trailing quote are cut off. Example: tokens #'big and project'
                        // join to #'big project', giving the name big project.
                        string span = string.Join(" ", tokens.Skip(i).Take(end - i + 1).Select(t => t.Text));
                        string name = span.Substring(2, span.Length - 3);
                        Add(candidates, CandidateKind.Marker, QuickTaskField.Category, i, end + 1, ConfMarker,
                            c => c.Text = name);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds worded levels. "p1", "p2" and "p3" give priority 3 minus the digit, so p1 is 2 and
        /// p3 is 0, at ConfMarker. "high"/"highest", "normal"/"medium" or "low"/"lowest" followed
        /// by any priority alias give 2, 1 or 0 over both tokens. The level words themselves are
        /// matched literally in English. "deep" or "light" followed by "work" give intensity 2 or
        /// 0. The two-word forms score ConfPhrase.
        /// </summary>
        private static void MatchWordedLevels(List<Token> tokens, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                string lower = tokens[i].Lower;
                Match p = Regex.Match(lower, @"^p([123])$");
                if (p.Success)
                {
                    int level = 3 - int.Parse(p.Groups[1].Value);
                    Add(candidates, CandidateKind.Marker, QuickTaskField.Priority, i, i + 1, ConfMarker,
                        c => c.Number = level);
                    continue;
                }
                // Every form below needs a following token.
                if (i + 1 >= tokens.Count)
                {
                    continue;
                }
                string next = tokens[i + 1].Lower;
                if (IsWord(next, "priority"))
                {
                    int? level = null;
                    if (lower == "high" || lower == "highest")
                    {
                        level = 2;
                    }
                    else if (lower == "normal" || lower == "medium")
                    {
                        level = 1;
                    }
                    else if (lower == "low" || lower == "lowest")
                    {
                        level = 0;
                    }
                    if (level != null)
                    {
                        int captured = level.Value;
                        Add(candidates, CandidateKind.Marker, QuickTaskField.Priority, i, i + 2, ConfPhrase,
                            c => c.Number = captured);
                        continue;
                    }
                }
                if (IsWord(next, "work"))
                {
                    int? level = null;
                    if (IsWord(lower, "deep"))
                    {
                        level = 2;
                    }
                    else if (IsWord(lower, "light"))
                    {
                        level = 0;
                    }
                    if (level != null)
                    {
                        int captured = level.Value;
                        Add(candidates, CandidateKind.Marker, QuickTaskField.Intensity, i, i + 2, ConfPhrase,
                            c => c.Number = captured);
                    }
                }
            }
        }

        /// <summary>
        /// Adds "no …" phrases that erase a field: "no due [date…]", "no start [date…]", "no
        /// duration…"/"no estimate…" and "no time need…". For the date forms, a following token
        /// starting with "date" is absorbed too. These score ConfMarker so they keep their words.
        /// Apply applies them after every other step, so "no due" removes even a due date that
        /// Apply derived as a default.
        /// </summary>
        private static void MatchClears(List<Token> tokens, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count - 1; i++)
            {
                if (!IsWord(tokens[i].Lower, "no"))
                {
                    continue;
                }
                string next = tokens[i + 1].Lower;
                QuickTaskField? target = null;
                int end = i + 2;
                if (IsWord(next, "due"))
                {
                    target = QuickTaskField.DueDate;
                    if (end < tokens.Count && tokens[end].Lower.StartsWith("date"))
                    {
                        end++;
                    }
                }
                else if (IsWord(next, "start"))
                {
                    target = QuickTaskField.StartDate;
                    if (end < tokens.Count && tokens[end].Lower.StartsWith("date"))
                    {
                        end++;
                    }
                }
                else if (next.StartsWith("duration") || next.StartsWith("estimate"))
                {
                    target = QuickTaskField.Duration;
                }
                else if (next == "time" && end < tokens.Count && tokens[end].Lower.StartsWith("need"))
                {
                    target = QuickTaskField.Duration;
                    end++;
                }
                if (target != null)
                {
                    QuickTaskField captured = target.Value;
                    Add(candidates, CandidateKind.Clear, captured, i, end, ConfMarker, c => { });
                }
            }
        }

        /// <summary>
        /// Adds "every &lt;day|week|month|weekday&gt;" (two tokens) and "every &lt;whole number&gt;
        /// &lt;day|week|month&gt;" (three tokens). Weekday names may come from any of the fallback
        /// cultures. The candidate keeps the words as typed, and Apply stores that text unchanged
        /// as RecurrenceText. The loop bound guarantees a token after "every".
        /// </summary>
        private static void MatchRecurrence(List<Token> tokens, CultureInfo culture, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count - 1; i++)
            {
                if (!IsWord(tokens[i].Lower, "every"))
                {
                    continue;
                }
                string unit = tokens[i + 1].Lower;
                DayOfWeek unused;
                if (IsWord(unit, "day") || IsWord(unit, "week") || IsWord(unit, "month")
                    || TryParseDayOfWeek(unit, culture, out unused))
                {
                    int end = i + 2;
                    Add(candidates, CandidateKind.Recurrence, QuickTaskField.Recurrence, i, end, ConfRecurrence,
                        c => c.Text = tokens[i].Text + " " + tokens[i + 1].Text);
                }
                else if (i + 2 < tokens.Count)
                {
                    int unusedNumber;
                    if (int.TryParse(tokens[i + 1].Text, out unusedNumber)
                        && (IsWord(tokens[i + 2].Lower, "day") || IsWord(tokens[i + 2].Lower, "week") || IsWord(tokens[i + 2].Lower, "month")))
                    {
                        Add(candidates, CandidateKind.Recurrence, QuickTaskField.Recurrence, i, i + 3, ConfRecurrence,
                            c => c.Text = tokens[i].Text + " " + tokens[i + 1].Text + " " + tokens[i + 2].Text);
                    }
                }
            }
        }

        /// <summary>
        /// Adds date ranges for "next weekend", "next week", "this weekend", "this week" and "this
        /// month", each optionally preceded by a governor such as "due" or "from". The "next" forms
        /// keep the governor's role, so Apply uses only one end of the span. The "this" forms
        /// always take role None and so set both dates, though their span still covers the governor
        /// word. Explicit ranges are added afterwards.
        /// </summary>
        private static void MatchDateSpans(List<Token> tokens, CultureInfo culture, DateTime today, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                int start = i;
                // ReadGovernor advances i past a governor word. When nothing matches, i is put
                // back to start at the end of the body, so the next pass begins one token later as
                // usual.
                DateRole role = ReadGovernor(tokens, ref i);
                if (i >= tokens.Count)
                {
                    break;
                }
                string word = tokens[i].Lower;
                if (IsWord(word, "next") && i + 1 < tokens.Count)
                {
                    int length;
                    if (TryMatchWeekend(tokens, i + 1, culture, out length))
                    {
                        // The Saturday on or after the same weekday one week from now. Example: on
                        // a Wednesday, today + 7 is the next Wednesday, so the span is the
                        // Saturday and Sunday 10 and 11 days ahead.
                        DateTime weekend = StartOfWeekend(today.AddDays(7));
                        AddSpan(candidates, start, i + 1 + length, role, weekend, EndOfWeekend(weekend));
                        continue;
                    }
                    if (IsWord(tokens[i + 1].Lower, "week"))
                    {
                        // Next week runs from the culture's first weekday strictly after today to
                        // four days later; with Monday-first weeks that is Monday to Friday.
                        DateTime week = StartOfNextWeek(culture, today);
                        AddSpan(candidates, start, i + 2, role, week, EndOfWeek(week));
                        continue;
                    }
                }
                if (IsWord(word, "this") && i + 1 < tokens.Count)
                {
                    int length;
                    if (TryMatchWeekend(tokens, i + 1, culture, out length))
                    {
                        // On a Saturday this weekend starts today; on a Sunday it starts six days
                        // later, because StartOfWeekend only looks forward.
                        DateTime weekend = StartOfWeekend(today);
                        AddSpan(candidates, start, i + 1 + length, DateRole.None, weekend, EndOfWeekend(weekend));
                        continue;
                    }
                    if (IsWord(tokens[i + 1].Lower, "week"))
                    {
                        // This week runs from today, not from the week's first day, to four days
                        // after that first day.
                        AddSpan(candidates, start, i + 2, DateRole.None, today, EndOfWeek(StartOfWeek(today, culture)));
                        continue;
                    }
                    if (IsWord(tokens[i + 1].Lower, "month"))
                    {
                        // This month runs from today to the month's last day.
                        AddSpan(candidates, start, i + 2, DateRole.None, today, EndOfMonth(today));
                        continue;
                    }
                }
                i = start;
            }
            MatchExplicitRanges(tokens, culture, today, candidates);
        }

        /// <summary>
        /// Adds explicit ranges: "between A and B", "from A to B" or just "A to B", where A and B
        /// are anything TryReadDate accepts. B is read with A as its reference, so "from tomorrow
        /// to in 3 days" ends four days from today. A B earlier than A is raised to equal A. The
        /// candidate has role None, so Apply sets both dates. It scores ConfRecurrence (95), above
        /// the 90 of the single-date readings inside it.
        /// </summary>
        private static void MatchExplicitRanges(List<Token> tokens, CultureInfo culture, DateTime today, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                bool between = IsWord(tokens[i].Lower, "between");
                bool from = between || IsWord(tokens[i].Lower, "from");
                int cursor = from ? i + 1 : i;
                DateTime first;
                if (!TryReadDate(tokens, ref cursor, culture, today, out first))
                {
                    continue;
                }
                int separator = cursor;
                if (separator >= tokens.Count)
                {
                    continue;
                }
                bool matched = between ? IsWord(tokens[separator].Lower, "and") : IsWord(tokens[separator].Lower, "to");
                if (!matched)
                {
                    continue;
                }
                int second = separator + 1;
                DateTime end;
                if (!TryReadDate(tokens, ref second, culture, first, out end))
                {
                    continue;
                }
                if (end < first)
                {
                    end = first;
                }
                int tokenStart = i;
                int tokenEnd = second;
                Candidate spanCandidate = new Candidate
                {
                    Kind = CandidateKind.DateSpan,
                    Field = QuickTaskField.StartDate,
                    TokenStart = tokenStart,
                    TokenEnd = tokenEnd,
                    Confidence = ConfRecurrence,
                    Role = DateRole.None,
                    DateValue = first,
                    DateEndValue = end,
                };
                candidates.Add(spanCandidate);
            }
        }

        /// <summary>
        /// Adds a single-date candidate at every position. An optional governor in front sets its
        /// role: due and to words give DueDate, start and from words give StartDate, and none gives
        /// StartDate with role None. Scores: governed 90; a reading of several tokens, such as
        /// "next friday" or "in 2 weeks", 90; one relative token such as "tomorrow" 75; one
        /// absolute date token 70. A governed reading starts at the governor, so it covers the
        /// ungoverned reading of the same words and outscores it.
        /// </summary>
        private static void MatchDates(List<Token> tokens, CultureInfo culture, DateTime today, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                int start = i;
                int cursor = i;
                DateRole role = ReadGovernor(tokens, ref cursor);
                bool governed = cursor != start;

                int dateStart = cursor;
                DateTime date;
                if (TryReadDate(tokens, ref cursor, culture, today, out date))
                {
                    int confidence = governed ? ConfGoverned
                        : (cursor - dateStart) > 1 ? ConfCompoundDate
                        : ConfRelativeDate;
                    if ((cursor - dateStart) == 1 && IsAbsoluteDateToken(tokens[dateStart], culture))
                    {
                        confidence = governed ? ConfGoverned : ConfAbsoluteDate;
                    }
                    Candidate candidate = new Candidate
                    {
                        Kind = CandidateKind.Date,
                        Field = role == DateRole.Due ? QuickTaskField.DueDate : QuickTaskField.StartDate,
                        TokenStart = start,
                        TokenEnd = cursor,
                        Confidence = confidence,
                        Role = role,
                        DateValue = date,
                    };
                    candidates.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Adds numeric durations at every token. A number followed by a unit word ("2 hours", "1.5
        /// h", "90 min") scores 85, and a compact token ("1h30m", "2d") scores 80. Either gains 2
        /// and takes in a preceding "for". Worded durations are added afterwards.
        /// </summary>
        private static void MatchDurations(List<Token> tokens, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                bool forBefore = i > 0 && IsWord(tokens[i - 1].Lower, "for");
                int tokenStart = forBefore ? i - 1 : i;
                int bonus = forBefore ? 2 : 0;
                double number;
                int unitMinutes;
                if (i + 1 < tokens.Count
                    && TryParseDurationValue(tokens[i].Text, out number)
                    && TryParseDurationUnit(tokens[i + 1].Text, out unitMinutes))
                {
                    int minutes = (int)Math.Round(number * unitMinutes, MidpointRounding.AwayFromZero);
                    Add(candidates, CandidateKind.Duration, QuickTaskField.Duration,
                        tokenStart, i + 2, ConfDurationPair + bonus,
                        c => c.Minutes = minutes);
                }
                int tokenMinutes;
                if (TryParseDuration(tokens[i].Text, out tokenMinutes))
                {
                    Add(candidates, CandidateKind.Duration, QuickTaskField.Duration,
                        tokenStart, i + 1, ConfDurationToken + bonus,
                        c => c.Minutes = tokenMinutes);
                }
                // An h:mm token reads as hours and minutes, so "1:30" is 90 minutes, with no "for"
                // bonus. An ungoverned, unmarked "10:30" is also a Time candidate, but that scores
                // only 65, so this 630-minute duration wins. In "at 10:30" the time scores 90 and
                // wins instead.
                Match colon = Regex.Match(tokens[i].Text, @"^(\d{1,2}):([0-5]\d)$");
                if (colon.Success)
                {
                    int minutes = int.Parse(colon.Groups[1].Value) * 60 + int.Parse(colon.Groups[2].Value);
                    Add(candidates, CandidateKind.Duration, QuickTaskField.Duration,
                        i, i + 1, ConfDurationToken,
                        c => c.Minutes = minutes);
                }
            }
            MatchDurationPhrases(tokens, candidates);
        }

        /// <summary>
        /// Adds worded durations, with an optional leading "for": "quarter of an hour" 15, "half an
        /// hour" 30, "an hour" 60, "a couple of hours" 120. Each may be followed by "and a half",
        /// which adds half again, so "an hour and a half" is 60 + 30 = 90. These score ConfPhrase
        /// (88), so they beat numeric readings of the same words.
        /// </summary>
        private static void MatchDurationPhrases(List<Token> tokens, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                int index = i;
                if (IsWord(tokens[index].Lower, "for") && index + 1 < tokens.Count)
                {
                    index++;
                }
                int minutes;
                int consumed;
                if (!TryReadWordedDuration(tokens, index, out minutes, out consumed))
                {
                    continue;
                }
                index += consumed;
                if (index + 2 < tokens.Count
                    && IsWord(tokens[index].Lower, "and")
                    && IsWord(tokens[index + 1].Lower, "a")
                    && IsWord(tokens[index + 2].Lower, "half"))
                {
                    // Integer halving: 60 becomes 90 and 120 becomes 180.
                    minutes = minutes + minutes / 2;
                    index += 3;
                }
                int captured = minutes;
                // length holds the exclusive end token index, not a count.
                int length = index;
                Add(candidates, CandidateKind.Duration, QuickTaskField.Duration, i, length, ConfPhrase,
                    c => c.Minutes = captured);
            }
        }

        /// <summary>
        /// Reads one worded duration starting at index and reports its minutes and how many tokens
        /// it used. "half" or "quarter" may be followed by "of" and then "a"/"an" before the hour
        /// word. "a couple" may be followed by "of" before it. "a"/"an" directly before the hour
        /// word means 60. The hour word is any "hour" alias, singular or plural. Any other shape
        /// returns false with consumed at 0.
        /// </summary>
        private static bool TryReadWordedDuration(List<Token> tokens, int index, out int minutes, out int consumed)
        {
            minutes = 0;
            consumed = 0;
            if (index >= tokens.Count)
            {
                return false;
            }
            string word = tokens[index].Lower;
            if (IsWord(word, "half") || IsWord(word, "quarter"))
            {
                int fraction = IsWord(word, "half") ? 30 : 15;
                int cursor = index + 1;
                if (cursor < tokens.Count && IsWord(tokens[cursor].Lower, "of"))
                {
                    cursor++;
                }
                if (cursor < tokens.Count && IsWord(tokens[cursor].Lower, "a"))
                {
                    cursor++;
                }
                if (cursor < tokens.Count && IsWord(tokens[cursor].Lower, "hour"))
                {
                    minutes = fraction;
                    // consumed counts from index through the hour word, so "half an hour" uses 3
                    // tokens.
                    consumed = cursor + 1 - index;
                    return true;
                }
                return false;
            }
            if (IsWord(word, "a") && index + 1 < tokens.Count && IsWord(tokens[index + 1].Lower, "couple"))
            {
                int cursor = index + 2;
                if (cursor < tokens.Count && IsWord(tokens[cursor].Lower, "of"))
                {
                    cursor++;
                }
                if (cursor < tokens.Count && IsWord(tokens[cursor].Lower, "hour"))
                {
                    minutes = 120;
                    consumed = cursor + 1 - index;
                    return true;
                }
                return false;
            }
            if (IsWord(word, "a") && index + 1 < tokens.Count && IsWord(tokens[index + 1].Lower, "hour"))
            {
                minutes = 60;
                consumed = 2;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds clock times at every position. An optional governor and an optional "at" word may
        /// come before the time, and the covered range starts at the governor. A separate "am"/"pm"
        /// token is joined to the time before it, so "5 pm" reads as 5pm. A bare hour such as "7"
        /// counts only after "at". The field is StartDate for a start governor and DueDate
        /// otherwise. Only an ungoverned time with neither "at" nor am/pm scores low (65); all
        /// others score 90.
        /// </summary>
        private static void MatchTimes(List<Token> tokens, CultureInfo culture, List<Candidate> candidates)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                int start = i;
                int cursor = i;
                DateRole role = ReadGovernor(tokens, ref cursor);
                bool marked = false;
                if (cursor < tokens.Count && IsWord(tokens[cursor].Lower, "at"))
                {
                    cursor++;
                    marked = true;
                }
                if (cursor >= tokens.Count)
                {
                    continue;
                }
                string text = tokens[cursor].Text;
                int after = cursor + 1;
                // The joined text must still have clock shape, so only a one- or two-digit hour,
                // optionally with minutes, takes a following am/pm.
                if (after < tokens.Count && IsMeridiem(tokens[after].Lower) && LooksLikeClockTime(text + tokens[after].Text))
                {
                    text = text + tokens[after].Text;
                    after++;
                }
                TimeSpan time;
                if (!TryParseTimeToken(text, culture, marked, out time))
                {
                    continue;
                }
                // am/pm counts as a marker even without "at". That raises the score and keeps the
                // time when no date is present.
                if (!marked && EndsInMeridiem(text))
                {
                    marked = true;
                }
                Candidate candidate = new Candidate
                {
                    Kind = CandidateKind.Time,
                    Field = role == DateRole.Start ? QuickTaskField.StartDate : QuickTaskField.DueDate,
                    TokenStart = start,
                    TokenEnd = after,
                    Confidence = (role == DateRole.None && !marked) ? ConfTime : ConfGoverned,
                    Role = role,
                    TimeValue = time,
                    Marked = marked,
                };
                candidates.Add(candidate);
            }
        }

        /// <summary>
        /// Reads one optional governing word at index and advances past it. Due and to words give
        /// Due, and start and from words give Start. Anything else gives None and leaves index
        /// where it was.
        /// </summary>
        private static DateRole ReadGovernor(List<Token> tokens, ref int index)
        {
            if (index >= tokens.Count)
            {
                return DateRole.None;
            }
            string word = tokens[index].Lower;
            if (IsWord(word, "due"))
            {
                index++;
                return DateRole.Due;
            }
            if (IsWord(word, "start") || IsWord(word, "from"))
            {
                index++;
                return DateRole.Start;
            }
            if (IsWord(word, "to"))
            {
                index++;
                return DateRole.Due;
            }
            return DateRole.None;
        }

        /// <summary>
        /// Reads a date at cursor, first skipping "on" and "the". On success cursor moves past the
        /// date. On failure cursor is left unchanged, so callers can probe freely. Filler words are
        /// only ever consumed as part of a date.
        /// </summary>
        private static bool TryReadDate(List<Token> tokens, ref int cursor, CultureInfo culture, DateTime reference, out DateTime date)
        {
            date = default(DateTime);
            if (cursor >= tokens.Count)
            {
                return false;
            }
            int index = cursor;
            while (index < tokens.Count && IsWord(tokens[index].Lower, "filler"))
            {
                index++;
            }
            if (index != cursor)
            {
                int probe = index;
                if (TryReadDateCore(tokens, ref probe, culture, reference, out date))
                {
                    cursor = probe;
                    return true;
                }
                return false;
            }
            return TryReadDateCore(tokens, ref cursor, culture, reference, out date);
        }

        /// <summary>
        /// Tries date shapes in a fixed order, and the first that fits wins: "end of
        /// &lt;period&gt;", shorthand such as eod or eom, today and tomorrow words, "next month",
        /// "next &lt;weekday&gt;", "this &lt;weekday&gt;", "in [N|a] &lt;unit&gt;", an ordinal day
        /// such as 15th, a weekday with an optional explicit date after it, a day-and-month pair,
        /// and finally one token the culture parses as a date. Relative words count from reference.
        /// </summary>
        private static bool TryReadDateCore(List<Token> tokens, ref int cursor, CultureInfo culture, DateTime reference, out DateTime date)
        {
            date = default(DateTime);
            if (cursor >= tokens.Count)
            {
                return false;
            }
            string word = tokens[cursor].Lower;

            // "end of <period>": filler words may fall between "of" and the period.
            if (IsWord(word, "end") && cursor + 1 < tokens.Count && IsWord(tokens[cursor + 1].Lower, "of"))
            {
                int index = cursor + 2;
                while (index < tokens.Count && IsWord(tokens[index].Lower, "filler"))
                {
                    index++;
                }
                if (index < tokens.Count && TryEndOfPeriod(tokens[index].Lower, culture, reference, out date))
                {
                    cursor = index + 1;
                    return true;
                }
                // After "end of", an unknown period word fails the whole read rather than trying
                // the other shapes.
                return false;
            }

            // word is already lowercase, so EOD or Eod match the shorthand as well.
            if (TryParseShorthandPeriod(word, culture, reference, out date))
            {
                cursor++;
                return true;
            }
            if (IsWord(word, "today"))
            {
                date = reference;
                cursor++;
                return true;
            }
            if (IsWord(word, "tomorrow"))
            {
                date = reference.AddDays(1);
                cursor++;
                return true;
            }
            if (IsWord(word, "next") && cursor + 1 < tokens.Count)
            {
                string unit = tokens[cursor + 1].Lower;
                // "next month" means the first day of the following month, not a date one month
                // on.
                if (IsWord(unit, "month"))
                {
                    date = StartOfNextMonth(reference);
                    cursor += 2;
                    return true;
                }
                DayOfWeek day;
                if (TryParseDayOfWeek(unit, culture, out day))
                {
                    // "next <weekday>" always falls in the following calendar week. Example, with
                    // Monday-first weeks and today a Monday: "next friday" is next Monday + 4,
                    // which is 11 days away, while a bare "friday" further down is 4 days away.
                    date = NextWeekday(day, culture, reference);
                    cursor += 2;
                    return true;
                }
            }
            if (IsWord(word, "this") && cursor + 1 < tokens.Count)
            {
                DayOfWeek day;
                if (TryParseDayOfWeek(tokens[cursor + 1].Lower, culture, out day))
                {
                    DateTime week = StartOfWeek(reference, culture);
                    // "this <weekday>" is that day in the current week, or a week later if it has
                    // already passed. Example, with Monday-first weeks and today a Thursday: "this
                    // tuesday" gives the Tuesday five days ahead, and "this thursday" gives today.
                    int offset = ((int)day - (int)culture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
                    DateTime candidate = week.AddDays(offset);
                    if (candidate < reference)
                    {
                        candidate = candidate.AddDays(7);
                    }
                    date = candidate;
                    cursor += 2;
                    return true;
                }
            }
            // "in" takes a number, "a"/"an" or nothing before the unit, so "in 3 days", "in a
            // week" and "in week" all parse, with a count of 1 when no number is given. A
            // fortnight is 14 days and a week 7. Months use AddMonths, which moves to the month's
            // last day when the same day does not exist. Any other unit, such as hours, fails this
            // shape and leaves the later shapes to try.
            if (IsWord(word, "in") && cursor + 1 < tokens.Count)
            {
                int count;
                int unitIndex;
                if (int.TryParse(tokens[cursor + 1].Text, out count))
                {
                    unitIndex = cursor + 2;
                }
                else if (IsWord(tokens[cursor + 1].Lower, "a"))
                {
                    count = 1;
                    unitIndex = cursor + 2;
                }
                else
                {
                    count = 1;
                    unitIndex = cursor + 1;
                }
                if (unitIndex < tokens.Count)
                {
                    string unit = tokens[unitIndex].Lower;
                    if (IsWord(unit, "fortnight"))
                    {
                        date = reference.AddDays(count * 14);
                        cursor = unitIndex + 1;
                        return true;
                    }
                    if (IsWord(unit, "day"))
                    {
                        date = reference.AddDays(count);
                        cursor = unitIndex + 1;
                        return true;
                    }
                    if (IsWord(unit, "week"))
                    {
                        date = reference.AddDays(count * 7);
                        cursor = unitIndex + 1;
                        return true;
                    }
                    if (IsWord(unit, "month"))
                    {
                        date = reference.AddMonths(count);
                        cursor = unitIndex + 1;
                        return true;
                    }
                }
            }
            // An ordinal such as 15th is the next such day on or after reference; see
            // TryParseOrdinalDay.
            if (TryParseOrdinalDay(word, reference, out date))
            {
                cursor++;
                return true;
            }
            DayOfWeek dayOfWeek;
            if (TryParseDayOfWeek(word, culture, out dayOfWeek))
            {
                // A weekday followed by a day-and-month pair or an absolute date token is read as
                // that date. The weekday name only introduces it and is not checked against it.
                DateTime dayMonth;
                if (cursor + 2 < tokens.Count
                    && TryParseDayAndMonth(tokens[cursor + 1].Text + " " + tokens[cursor + 2].Text, culture, reference, out dayMonth))
                {
                    date = dayMonth.Date;
                    cursor += 3;
                    return true;
                }
                if (cursor + 1 < tokens.Count && IsAbsoluteDateToken(tokens[cursor + 1], culture))
                {
                    DateTime absolute;
                    // The result is not checked because IsAbsoluteDateToken has just confirmed
                    // that the same parse succeeds.
                    DateTime.TryParse(tokens[cursor + 1].Text, culture, DateTimeStyles.None, out absolute);
                    date = absolute.Date;
                    cursor += 2;
                    return true;
                }
                // A lone weekday means its next occurrence strictly after reference, so the same
                // weekday as today is a week away.
                date = NextDayOfWeek(dayOfWeek, reference);
                cursor++;
                return true;
            }
            DateTime monthDay;
            // A first token with clock shape, such as 10:30 or 5pm, is kept out of the
            // day-and-month reading.
            if (cursor + 1 < tokens.Count && !LooksLikeClockTime(tokens[cursor].Text)
                && TryParseDayAndMonth(tokens[cursor].Text + " " + tokens[cursor + 1].Text, culture, reference, out monthDay))
            {
                date = monthDay.Date;
                cursor += 2;
                return true;
            }
            if (IsAbsoluteDateToken(tokens[cursor], culture))
            {
                DateTime absolute;
                DateTime.TryParse(tokens[cursor].Text, culture, DateTimeStyles.None, out absolute);
                date = absolute.Date;
                cursor++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for a single token that the culture parses as a date and that is not clock-shaped,
        /// not all digits and has no colon. Plain numbers such as 15 and times such as 10:30
        /// therefore never count as dates here.
        /// </summary>
        private static bool IsAbsoluteDateToken(Token token, CultureInfo culture)
        {
            TimeSpan unused;
            if (TryParseTime(token.Text, culture, out unused))
            {
                return false;
            }
            if (token.Text.All(char.IsDigit))
            {
                return false;
            }
            if (token.Text.IndexOf(':') >= 0)
            {
                return false;
            }
            DateTime date;
            return DateTime.TryParse(token.Text, culture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Builds a candidate with the shared fields, lets fill set the kind-specific values, and
        /// appends it. fill runs at once, so it sees the caller's loop variables as they are at
        /// this moment.
        /// </summary>
        private static void Add(List<Candidate> candidates, CandidateKind kind, QuickTaskField field,
            int tokenStart, int tokenEnd, int confidence, Action<Candidate> fill)
        {
            Candidate candidate = new Candidate
            {
                Kind = kind,
                Field = field,
                TokenStart = tokenStart,
                TokenEnd = tokenEnd,
                Confidence = confidence,
            };
            fill(candidate);
            candidates.Add(candidate);
        }

        /// <summary>
        /// Adds a range candidate scored ConfGoverned; Apply reads its role and both ends to decide
        /// which dates it sets.
        /// </summary>
        private static void AddSpan(List<Candidate> candidates, int tokenStart, int tokenEnd,
            DateRole role, DateTime start, DateTime end)
        {
            candidates.Add(new Candidate
            {
                Kind = CandidateKind.DateSpan,
                Field = QuickTaskField.StartDate,
                TokenStart = tokenStart,
                TokenEnd = tokenEnd,
                Confidence = ConfGoverned,
                Role = role,
                DateValue = start,
                DateEndValue = end,
            });
        }

        /// <summary>
        /// The candidate's tokens rejoined with single spaces, used for veto checks and as span
        /// text.
        /// </summary>
        private static string TextOf(Candidate candidate, List<Token> tokens)
        {
            return string.Join(" ", tokens.Skip(candidate.TokenStart).Take(candidate.TokenEnd - candidate.TokenStart).Select(t => t.Text));
        }

        /// <summary>
        /// For each winner, lists the distinct fields of other candidates that overlap its token
        /// range and have a different field, highest score first. Example: in "in 3 days" the
        /// start-date winner overlaps the losing duration "3 days", so its Alternatives is
        /// [Duration].
        /// </summary>
        private static void AttachAlternatives(List<Candidate> accepted, List<Candidate> all, List<Token> tokens)
        {
            foreach (Candidate winner in accepted)
            {
                winner.Alternatives = all
                    .Where(c => !ReferenceEquals(c, winner))
                    .Where(c => c.Field != winner.Field)
                    .Where(c => c.TokenStart < winner.TokenEnd && winner.TokenStart < c.TokenEnd)
                    .OrderByDescending(c => c.Confidence)
                    .Select(c => c.Field)
                    .Distinct()
                    .ToList();
            }
        }

        /// <summary>
        /// Greedy choice. Candidates are taken by score, then by more tokens, then by earlier
        /// start, and each is kept only if none of its tokens is already taken. Example: in "in 3
        /// days" the 3-token date (90) is kept first, so the duration "3 days" (85) clashes and is
        /// dropped. Equal keys keep the order the matchers added them because OrderBy is stable.
        /// The winners are returned sorted by position.
        /// </summary>
        private static List<Candidate> Resolve(List<Candidate> candidates, int tokenCount)
        {
            List<Candidate> sorted = candidates
                .OrderByDescending(c => c.Confidence)
                .ThenByDescending(c => c.TokenEnd - c.TokenStart)
                .ThenBy(c => c.TokenStart)
                .ToList();
            bool[] taken = new bool[tokenCount];
            List<Candidate> accepted = new List<Candidate>();
            foreach (Candidate candidate in sorted)
            {
                bool clash = false;
                for (int i = candidate.TokenStart; i < candidate.TokenEnd && !clash; i++)
                {
                    clash = taken[i];
                }
                if (clash)
                {
                    continue;
                }
                for (int i = candidate.TokenStart; i < candidate.TokenEnd; i++)
                {
                    taken[i] = true;
                }
                accepted.Add(candidate);
            }
            return accepted.OrderBy(c => c.TokenStart).ToList();
        }

        /// <summary>
        /// Writes winners into info in input order, skipping times, which ApplyTimes handles once
        /// all dates are set. Durations add up, so two winners "1h" and "30m" give 90. Categories
        /// accumulate, and a plain date goes to the start first and to the due date after that.
        /// Every other later winner of the same kind overwrites an earlier one. After the times
        /// come the defaults, and clears run last and override everything.
        /// </summary>
        private static void Apply(QuickTaskInfo info, List<Candidate> accepted, List<Token> tokens, bool[] consumed, DateTime today)
        {
            bool startIsExplicit = false;
            HashSet<QuickTaskField> cleared = new HashSet<QuickTaskField>();
            foreach (Candidate candidate in accepted)
            {
                if (candidate.Kind == CandidateKind.Time)
                {
                    continue;
                }
                MarkConsumed(consumed, candidate);
                switch (candidate.Kind)
                {
                    case CandidateKind.Marker:
                        ApplyMarker(info, candidate, tokens);
                        break;
                    case CandidateKind.Duration:
                        info.DurationMinutes = (info.DurationMinutes ?? 0) + candidate.Minutes;
                        AddSpanFor(info, candidate, tokens, FormatMinutes(candidate.Minutes));
                        break;
                    case CandidateKind.Recurrence:
                        info.RecurrenceText = candidate.Text;
                        AddSpanFor(info, candidate, tokens, candidate.Text);
                        break;
                    case CandidateKind.Clear:
                        cleared.Add(candidate.Field);
                        AddSpanFor(info, candidate, tokens, "no " + DescribeFieldShort(candidate.Field));
                        break;
                    case CandidateKind.DateSpan:
                        // A governed span uses just one end: "due next week" sets the due date to
                        // the span's last day, and "from next week" sets the start to its first
                        // day.
                        if (candidate.Role == DateRole.Due)
                        {
                            info.DueDate = candidate.DateEndValue;
                        }
                        else if (candidate.Role == DateRole.Start)
                        {
                            info.StartDate = candidate.DateValue;
                            startIsExplicit = true;
                        }
                        else
                        {
                            info.StartDate = candidate.DateValue;
                            info.DueDate = candidate.DateEndValue;
                            // HasDateRange is set only when the end is strictly after the start.
                            // "this month" read on a month's last day, or a range whose end was
                            // raised to its start, leaves it false.
                            info.HasDateRange = candidate.DateEndValue.HasValue && candidate.DateValue.HasValue
                                && candidate.DateEndValue.Value > candidate.DateValue.Value;
                        }
                        AddSpanFor(info, candidate, tokens, FormatRange(candidate.DateValue, candidate.DateEndValue));
                        break;
                    case CandidateKind.Date:
                        if (candidate.Role == DateRole.Due)
                        {
                            info.DueDate = candidate.DateValue;
                        }
                        else if (candidate.Role == DateRole.Start)
                        {
                            info.StartDate = candidate.DateValue;
                            startIsExplicit = true;
                        }
                        else if (info.StartDate == null)
                        {
                            info.StartDate = candidate.DateValue;
                        }
                        else
                        {
                            info.DueDate = candidate.DateValue;
                        }
                        AddSpanFor(info, candidate, tokens, FormatDate(candidate.DateValue.Value, candidate.Role));
                        break;
                }
            }
            // Times run after all dates so each can join the date its role points at.
            ApplyTimes(info, accepted, tokens, consumed, today);
            // A due date with no start gets today as its start. A start with no due is copied to
            // the due date only when it came from a plain date or range, not from a start or from
            // word.
            if (info.DueDate != null && info.StartDate == null)
            {
                info.StartDate = today;
            }
            else if (info.StartDate != null && info.DueDate == null && !startIsExplicit)
            {
                info.DueDate = info.StartDate;
            }
            // The comparison includes any time ApplyTimes added, so a due time earlier than the
            // start time on the same day is replaced by the start.
            if (info.StartDate != null && info.DueDate != null && info.StartDate > info.DueDate)
            {
                info.DueDate = info.StartDate;
            }
            // Clears run after the defaults, so "no due" also removes a due date copied from the
            // start above, and "no start" removes a start defaulted to today.
            if (cleared.Contains(QuickTaskField.DueDate))
            {
                info.DueDate = null;
            }
            if (cleared.Contains(QuickTaskField.StartDate))
            {
                info.StartDate = null;
            }
            if (cleared.Contains(QuickTaskField.Duration))
            {
                info.DurationMinutes = null;
            }
        }

        /// <summary>
        /// Short field names for the display of a "no …" span, e.g. "no time needed" for a duration
        /// clear.
        /// </summary>
        private static string DescribeFieldShort(QuickTaskField field)
        {
            switch (field)
            {
                case QuickTaskField.DueDate:
                    return "due date";
                case QuickTaskField.StartDate:
                    return "start date";
                case QuickTaskField.Duration:
                    return "time needed";
                default:
                    return field.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Stores one marker winner. Categories are appended, while priority, intensity and account
        /// overwrite, so the last one in the input wins. A priority span shows High for level 2 or
        /// more and Normal below that.
        /// </summary>
        private static void ApplyMarker(QuickTaskInfo info, Candidate candidate, List<Token> tokens)
        {
            switch (candidate.Field)
            {
                case QuickTaskField.Category:
                    info.Categories.Add(candidate.Text);
                    AddSpanFor(info, candidate, tokens, candidate.Text);
                    break;
                case QuickTaskField.Priority:
                    info.Priority = candidate.Number;
                    AddSpanFor(info, candidate, tokens, candidate.Number >= 2 ? "High" : "Normal");
                    break;
                case QuickTaskField.Intensity:
                    info.Intensity = candidate.Number;
                    AddSpanFor(info, candidate, tokens, DescribeIntensity(candidate.Number));
                    break;
                case QuickTaskField.Account:
                    info.Account = candidate.Text;
                    AddSpanFor(info, candidate, tokens, candidate.Text);
                    break;
            }
        }

        /// <summary>
        /// Joins each winning time to a date. A time with a due or start governor goes to that
        /// date. An ungoverned time borrows the role of the nearest date candidate. With no dates,
        /// it counts as due when marked and is skipped, staying in the title, when unmarked. The
        /// time replaces the chosen date's time of day, using today when that date is empty, and
        /// also becomes the reminder. With several times each applies in turn, so the last sets the
        /// reminder.
        /// </summary>
        private static void ApplyTimes(QuickTaskInfo info, List<Candidate> accepted, List<Token> tokens,
            bool[] consumed, DateTime today)
        {
            List<Candidate> times = accepted.Where(c => c.Kind == CandidateKind.Time).ToList();
            if (times.Count == 0)
            {
                return;
            }
            List<Candidate> dates = accepted.Where(c => c.Kind == CandidateKind.Date || c.Kind == CandidateKind.DateSpan).ToList();
            foreach (Candidate time in times)
            {
                DateRole role = time.Role;
                if (role == DateRole.None)
                {
                    if (dates.Count == 0 && !time.Marked)
                    {
                        continue;
                    }
                    if (dates.Count > 0)
                    {
                        // Distance is the smaller of the gaps between starts and between ends.
                        // Ties go to the earlier date, since dates keep input order and OrderBy is
                        // stable.
                        Candidate nearest = dates.OrderBy(d => Math.Min(
                            Math.Abs(d.TokenStart - time.TokenStart),
                            Math.Abs(d.TokenEnd - time.TokenEnd))).First();
                        role = nearest.Role;
                    }
                    else
                    {
                        role = DateRole.Due;
                    }
                }
                if (role == DateRole.Due)
                {
                    DateTime baseDate = info.DueDate ?? today;
                    info.DueDate = baseDate.Date + time.TimeValue.Value;
                    info.ReminderTime = info.DueDate;
                }
                else if (role == DateRole.Start)
                {
                    DateTime baseDate = info.StartDate ?? today;
                    info.StartDate = baseDate.Date + time.TimeValue.Value;
                    info.ReminderTime = info.StartDate;
                }
                else
                {
                    if (info.StartDate != null)
                    {
                        info.StartDate = info.StartDate.Value.Date + time.TimeValue.Value;
                        info.ReminderTime = info.StartDate;
                    }
                    else
                    {
                        info.DueDate = today + time.TimeValue.Value;
                        info.ReminderTime = info.DueDate;
                    }
                }
                MarkConsumed(consumed, time);
                // The span reads "from HH:mm" for start-role times and "by HH:mm" for all others.
                AddSpanFor(info, time, tokens, (role == DateRole.Start ? "from " : "by ") + FormatTime(time.TimeValue.Value));
            }
        }

        /// <summary>
        /// Stops at the end of the array as well as at TokenEnd.
        /// </summary>
        private static void MarkConsumed(bool[] consumed, Candidate candidate)
        {
            for (int i = candidate.TokenStart; i < candidate.TokenEnd && i < consumed.Length; i++)
            {
                consumed[i] = true;
            }
        }

        /// <summary>
        /// The span runs from the first token's start to the last token's end in the original
        /// input, so it includes whatever whitespace lay between them. Text is the tokens rejoined
        /// with single spaces.
        /// </summary>
        private static void AddSpanFor(QuickTaskInfo info, Candidate candidate, List<Token> tokens, string display)
        {
            Token first = tokens[candidate.TokenStart];
            Token last = tokens[Math.Min(candidate.TokenEnd, tokens.Count) - 1];
            info.Spans.Add(new QuickTaskSpan
            {
                Field = candidate.Field,
                Start = first.Start,
                Length = (last.Start + last.Length) - first.Start,
                Text = TextOf(candidate, tokens),
                Display = display,
                Alternatives = candidate.Alternatives,
            });
        }

        /// <summary>
        /// Splits minutes into 24-hour days, hours and minutes, leaving out zero parts. Example:
        /// 1530 is 1 day (1440) + 1 hour (60) + 30, giving "1d 1h 30m", and 120 gives "2h". Zero or
        /// negative gives "0m".
        /// </summary>
        private static string FormatMinutes(int minutes)
        {
            if (minutes <= 0)
            {
                return "0m";
            }
            int days = minutes / 1440;
            int hours = (minutes % 1440) / 60;
            int mins = minutes % 60;
            List<string> parts = new List<string>();
            if (days > 0)
            {
                parts.Add(days + "d");
            }
            if (hours > 0)
            {
                parts.Add(hours + "h");
            }
            if (mins > 0)
            {
                parts.Add(mins + "m");
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Short weekday, two-digit day and short month in the current culture, prefixed by the
        /// role.
        /// </summary>
        private static string FormatDate(DateTime date, DateRole role)
        {
            string prefix = role == DateRole.Due ? "Due · " : role == DateRole.Start ? "Start · " : string.Empty;
            return prefix + date.ToString("ddd dd MMM", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Empty when either end is missing.
        /// </summary>
        private static string FormatRange(DateTime? start, DateTime? end)
        {
            if (start == null || end == null)
            {
                return string.Empty;
            }
            return start.Value.ToString("ddd dd MMM", CultureInfo.CurrentCulture) + " → " + end.Value.ToString("ddd dd MMM", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// 24-hour clock text; today's date only carries the time of day for formatting.
        /// </summary>
        private static string FormatTime(TimeSpan time)
        {
            return (DateTime.Today + time).ToString("HH:mm", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Levels 2 and up show High, 1 shows Medium, and 0 and below show Low. "~N" markers can
        /// yield any integer.
        /// </summary>
        private static string DescribeIntensity(int level)
        {
            return level >= 2 ? "High" : level > 0 ? "Medium" : "Low";
        }

        /// <summary>
        /// True when the token equals one of key's aliases, ignoring case under the current
        /// culture. The match is whole-token only, so "tomorrow," with a trailing comma does not
        /// match.
        /// </summary>
        private static bool IsWord(string token, string key)
        {
            string[] aliases;
            if (Words.TryGetValue(key, out aliases))
            {
                foreach (string alias in aliases)
                {
                    if (string.Equals(token, alias, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a time from one token. Noon words give 12:00. h.mm with optional am/pm is read by
        /// hand, needing an hour of at most 23 and minutes of at most 59. A bare hour with optional
        /// am/pm is accepted only when marked. Anything else goes to the culture-aware
        /// TryParseTime. Example: "3.15pm" gives 15:15 and "at 7" gives 07:00, while an unmarked
        /// "7" is no time at all.
        /// </summary>
        private static bool TryParseTimeToken(string token, CultureInfo culture, bool marked, out TimeSpan time)
        {
            string lower = token.ToLower(culture);
            if (IsWord(lower, "noon"))
            {
                time = TimeSpan.FromHours(12);
                return true;
            }
            Match dotted = Regex.Match(lower, @"^(\d{1,2})[.](\d{2})\s*(am|pm)?$", RegexOptions.IgnoreCase);
            if (dotted.Success)
            {
                int hour = int.Parse(dotted.Groups[1].Value);
                int minute = int.Parse(dotted.Groups[2].Value);
                if (hour <= 23 && minute <= 59)
                {
                    hour = ApplyMeridiem(hour, dotted.Groups[3].Value);
                    time = new TimeSpan(hour, minute, 0);
                    return true;
                }
            }
            if (marked)
            {
                Match bare = Regex.Match(lower, @"^(\d{1,2})\s*(am|pm)?$", RegexOptions.IgnoreCase);
                if (bare.Success)
                {
                    int hour = int.Parse(bare.Groups[1].Value);
                    if (hour <= 23)
                    {
                        time = TimeSpan.FromHours(ApplyMeridiem(hour, bare.Groups[2].Value));
                        return true;
                    }
                }
            }
            return TryParseTime(token, culture, out time);
        }

        /// <summary>
        /// Converts a 12-hour reading: pm adds 12 to hours below 12, "12am" becomes 0 and "12pm"
        /// stays 12. Without am/pm the hour is unchanged, so "at 3" is 03:00.
        /// </summary>
        private static int ApplyMeridiem(int hour, string meridiem)
        {
            if (string.Equals(meridiem, "pm", StringComparison.OrdinalIgnoreCase) && hour < 12)
            {
                return hour + 12;
            }
            if (string.Equals(meridiem, "am", StringComparison.OrdinalIgnoreCase) && hour == 12)
            {
                return 0;
            }
            return hour;
        }

        private static bool IsMeridiem(string lower)
        {
            return lower == "am" || lower == "pm";
        }

        private static bool EndsInMeridiem(string text)
        {
            return text != null
                && (text.EndsWith("am", StringComparison.OrdinalIgnoreCase) || text.EndsWith("pm", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// One or two digits, optionally minutes after a colon or dot, optionally am/pm.
        /// </summary>
        private static readonly Regex ClockTimeShape = new Regex(@"^\s*\d{1,2}([:.](\d{2}))?\s*([ap]m)?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Checks shape only: it is true when minutes or am/pm are present, so "7" alone fails
        /// while "7pm", "7:30" and "7.30" pass. Values are not range-checked, so 99:99 passes as
        /// well.
        /// </summary>
        private static bool LooksLikeClockTime(string token)
        {
            Match match = ClockTimeShape.Match(token ?? string.Empty);
            return match.Success && (match.Groups[2].Success || match.Groups[3].Success);
        }

        /// <summary>
        /// Leaves clock-shaped text to the culture's own parser. NoCurrentDateDefault sets the date
        /// to DateTime.MinValue when the text names none, so the date check rejects text that also
        /// carried a date.
        /// </summary>
        private static bool TryParseTime(string token, CultureInfo culture, out TimeSpan time)
        {
            time = default(TimeSpan);
            if (!LooksLikeClockTime(token))
            {
                return false;
            }
            DateTime dt;
            if (DateTime.TryParse(token, culture, DateTimeStyles.NoCurrentDateDefault, out dt) && dt.Date == DateTime.MinValue.Date)
            {
                time = dt.TimeOfDay;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches a weekend phrase at index and reports its token count: "weekend"/"week-end" is
        /// 1, "fin" or "fim" + "de" + "semana"/"semaine" is 3, and "fine settimana" is 2.
        /// </summary>
        private static bool TryMatchWeekend(List<Token> tokens, int index, CultureInfo culture, out int length)
        {
            length = 0;
            if (index >= tokens.Count)
            {
                return false;
            }
            string word = tokens[index].Lower;
            if (IsWord(word, "weekend"))
            {
                length = 1;
                return true;
            }
            if (index + 2 < tokens.Count)
            {
                string second = tokens[index + 1].Lower;
                string third = tokens[index + 2].Lower;
                bool endWord = word == "fin" || word == "fim";
                bool twoWords = endWord && second == "de" && (third == "semana" || third == "semaine");
                if (twoWords)
                {
                    length = 3;
                    return true;
                }
            }
            if (index + 1 < tokens.Count)
            {
                string second = tokens[index + 1].Lower;
                if (word == "fine" && second == "settimana")
                {
                    length = 2;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a weekday name in the current culture, then in each culture in
        /// SupportedCultureNames in order, ignoring trailing dots, so "tue." gives Tuesday. A
        /// culture the system cannot supply is skipped. On failure day is set to Monday, which
        /// callers must ignore.
        /// </summary>
        private static bool TryParseDayOfWeek(string token, CultureInfo culture, out DayOfWeek day)
        {
            token = token.TrimEnd('.');
            if (TryParseDayOfWeekIn(culture, token, out day))
            {
                return true;
            }
            foreach (string cultureName in SupportedCultureNames)
            {
                CultureInfo other;
                try
                {
                    other = CultureInfo.GetCultureInfo(cultureName);
                }
                catch (CultureNotFoundException)
                {
                    continue;
                }
                if (TryParseDayOfWeekIn(other, token, out day))
                {
                    return true;
                }
            }
            day = DayOfWeek.Monday;
            return false;
        }

        private static readonly string[] SupportedCultureNames = { "en-GB", "es-ES", "fr-FR", "it-IT" };

        /// <summary>
        /// Matches full or abbreviated names first. A token of four or more letters may then be any
        /// prefix of a full name ("tues", "thur") or "weds". The index is the day number because
        /// DayNames starts at Sunday, as DayOfWeek does.
        /// </summary>
        private static bool TryParseDayOfWeekIn(CultureInfo culture, string token, out DayOfWeek day)
        {
            string[] names = culture.DateTimeFormat.DayNames;
            string[] abbreviations = culture.DateTimeFormat.AbbreviatedDayNames;
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(token, names[i], StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(token, abbreviations[i], StringComparison.CurrentCultureIgnoreCase))
                {
                    day = (DayOfWeek)i;
                    return true;
                }
            }
            if (token.Length >= 4)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i].StartsWith(token, StringComparison.CurrentCultureIgnoreCase))
                    {
                        day = (DayOfWeek)i;
                        return true;
                    }
                }
                if (string.Equals(token, "weds", StringComparison.OrdinalIgnoreCase))
                {
                    day = DayOfWeek.Wednesday;
                    return true;
                }
            }
            day = DayOfWeek.Monday;
            return false;
        }

        /// <summary>
        /// Next occurrence strictly after today, so the same weekday gives +7. Example: on a
        /// Tuesday, friday is (5 − 2) = 3 days ahead and tuesday is 7.
        /// </summary>
        private static DateTime NextDayOfWeek(DayOfWeek day, DateTime today)
        {
            int delta = ((int)day - (int)today.DayOfWeek + 7) % 7;
            if (delta == 0)
            {
                delta = 7;
            }
            return today.AddDays(delta);
        }

        /// <summary>
        /// The given weekday within the week after the current one, counted from the culture's
        /// first weekday.
        /// </summary>
        private static DateTime NextWeekday(DayOfWeek day, CultureInfo culture, DateTime today)
        {
            DateTime start = StartOfNextWeek(culture, today);
            int offset = ((int)day - (int)culture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            return start.AddDays(offset);
        }

        /// <summary>
        /// First day of the following culture week, strictly after today, so on that first weekday
        /// itself the result is 7 days on.
        /// </summary>
        private static DateTime StartOfNextWeek(CultureInfo culture, DateTime today)
        {
            DayOfWeek first = culture.DateTimeFormat.FirstDayOfWeek;
            int delta = ((int)first - (int)today.DayOfWeek + 7) % 7;
            if (delta == 0)
            {
                delta = 7;
            }
            return today.AddDays(delta);
        }

        /// <summary>
        /// The most recent culture first weekday on or before date, at midnight. Example with
        /// Monday-first weeks: a Thursday goes back 3 days.
        /// </summary>
        private static DateTime StartOfWeek(DateTime date, CultureInfo culture)
        {
            DayOfWeek first = culture.DateTimeFormat.FirstDayOfWeek;
            int offset = ((int)date.DayOfWeek - (int)first + 7) % 7;
            return date.AddDays(-offset).Date;
        }

        /// <summary>
        /// Four days after the week's start: Friday for Monday-first weeks, Thursday for
        /// Sunday-first ones. Used for next week, this week, end of week and eow.
        /// </summary>
        private static DateTime EndOfWeek(DateTime start)
        {
            return start.AddDays(4);
        }

        /// <summary>
        /// The Saturday on or after reference: a Saturday maps to itself and a Sunday to six days
        /// later.
        /// </summary>
        private static DateTime StartOfWeekend(DateTime reference)
        {
            int offset = ((int)DayOfWeek.Saturday - (int)reference.DayOfWeek + 7) % 7;
            return reference.Date.AddDays(offset);
        }

        private static DateTime EndOfWeekend(DateTime start)
        {
            return start.AddDays(1);
        }

        /// <summary>
        /// Day 1 of the month after today's month.
        /// </summary>
        private static DateTime StartOfNextMonth(DateTime today)
        {
            return new DateTime(today.Year, today.Month, 1).AddMonths(1);
        }

        /// <summary>
        /// Reads a day-and-month pair in either order, with full or short month names, trying the
        /// current culture and then the invariant one. The year is forced to reference's year even
        /// for a day earlier in that year. If those exact formats fail for a 1–2 digit number
        /// paired with a month name, the pair is refused outright. Only other text reaches the
        /// looser DateTime.TryParse, and that result keeps whatever year it reads.
        /// </summary>
        private static bool TryParseDayAndMonth(string text, CultureInfo culture, DateTime reference, out DateTime date)
        {
            string[] formats = { "d MMM", "d MMMM", "MMM d", "MMMM d", "d MMM.", "MMM. d" };
            foreach (CultureInfo candidate in new[] { culture, CultureInfo.InvariantCulture })
            {
                if (DateTime.TryParseExact(text, formats, candidate, DateTimeStyles.None, out date))
                {
                    date = new DateTime(reference.Year, date.Month, date.Day);
                    return true;
                }
            }
            if (LooksLikeMonthAndDay(text, culture))
            {
                date = default(DateTime);
                return false;
            }
            return DateTime.TryParse(text, culture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// True when the text splits on spaces, dots and commas into exactly two parts, one a 1–2
        /// digit number and the other a month name.
        /// </summary>
        private static bool LooksLikeMonthAndDay(string text, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string[] parts = text.Split(new[] { ' ', '.', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return false;
            }
            bool hasDay = false;
            bool hasMonth = false;
            foreach (string part in parts)
            {
                if (Regex.IsMatch(part, @"^\d{1,2}$"))
                {
                    hasDay = true;
                }
                else if (IsMonthName(part, culture))
                {
                    hasMonth = true;
                }
            }
            return hasDay && hasMonth;
        }

        private static bool IsMonthName(string word, CultureInfo culture)
        {
            int month;
            return TryGetMonthNumber(word, culture, out month);
        }

        /// <summary>
        /// Finds a month by full or abbreviated name, ignoring dots and case, in culture and then
        /// the invariant culture. The name arrays hold 13 entries with an empty last one, which the
        /// empty check skips.
        /// </summary>
        private static bool TryGetMonthNumber(string word, CultureInfo culture, out int month)
        {
            month = 0;
            if (string.IsNullOrWhiteSpace(word))
            {
                return false;
            }
            string target = word.Trim('.');
            foreach (CultureInfo candidate in new[] { culture, CultureInfo.InvariantCulture })
            {
                DateTimeFormatInfo info = candidate.DateTimeFormat;
                string[][] spellings = { info.MonthNames, info.AbbreviatedMonthNames };
                foreach (string[] names in spellings)
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        string name = names[i];
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }
                        if (string.Equals(name.Trim('.'), target, StringComparison.OrdinalIgnoreCase))
                        {
                            month = i + 1;
                            return month >= 1 && month <= 12;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports month-and-day pairs that cannot exist, such as Feb 30 or 31st April, using the
        /// current culture.
        /// </summary>
        public static IReadOnlyList<string> FindImpossibleDates(string input)
        {
            return FindImpossibleDates(input, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Scans adjacent words, split on whitespace and commas, for a month name next to a day
        /// number in either order. Each day is checked against that month's length in the current
        /// year, so Feb 29 is reported only in non-leap years, and day 0 is always reported. After
        /// a reported pair the second word is skipped, so it is not paired again with the next
        /// word. Pairs are returned as typed, joined by one space.
        /// </summary>
        internal static IReadOnlyList<string> FindImpossibleDates(string input, CultureInfo culture)
        {
            List<string> found = new List<string>();
            if (string.IsNullOrWhiteSpace(input))
            {
                return found;
            }
            string[] words = input.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < words.Length; i++)
            {
                int month;
                int day;
                if (TryReadMonthAndDay(words[i], words[i + 1], culture, out month, out day)
                    || TryReadMonthAndDay(words[i + 1], words[i], culture, out month, out day))
                {
                    bool impossible = day < 1 || day > DateTime.DaysInMonth(DateTime.Today.Year, month);
                    if (impossible)
                    {
                        found.Add(words[i] + " " + words[i + 1]);
                        i++;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// A day word may carry a trailing dot and an ordinal suffix, so "3rd." reads as 3.
        /// </summary>
        private static bool TryReadMonthAndDay(string monthWord, string dayWord, CultureInfo culture, out int month, out int day)
        {
            day = 0;
            if (!TryGetMonthNumber(monthWord, culture, out month))
            {
                return false;
            }
            Match match = Regex.Match(dayWord.Trim('.'), @"^(\d{1,2})(st|nd|rd|th)?$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }
            return int.TryParse(match.Groups[1].Value, out day);
        }

        private static DateTime EndOfMonth(DateTime reference)
        {
            return new DateTime(reference.Year, reference.Month, DateTime.DaysInMonth(reference.Year, reference.Month));
        }

        /// <summary>
        /// Quarter from the month number: month 5 gives (4 / 3) + 1 = 2, which ends on the last day
        /// of month 6.
        /// </summary>
        private static DateTime EndOfQuarter(DateTime reference)
        {
            int quarter = ((reference.Month - 1) / 3) + 1;
            int endMonth = quarter * 3;
            return new DateTime(reference.Year, endMonth, DateTime.DaysInMonth(reference.Year, endMonth));
        }

        /// <summary>
        /// Period words after "end of": a week ends four days after its start, a month and a
        /// quarter on their last days, and a year on its last day.
        /// </summary>
        private static bool TryEndOfPeriod(string unit, CultureInfo culture, DateTime reference, out DateTime date)
        {
            if (IsWord(unit, "week"))
            {
                date = EndOfWeek(StartOfWeek(reference, culture));
                return true;
            }
            if (IsWord(unit, "month"))
            {
                date = EndOfMonth(reference);
                return true;
            }
            if (IsWord(unit, "quarterPeriod"))
            {
                date = EndOfQuarter(reference);
                return true;
            }
            if (IsWord(unit, "year"))
            {
                date = new DateTime(reference.Year, 12, 31);
                return true;
            }
            date = default(DateTime);
            return false;
        }

        /// <summary>
        /// Exact shorthand tokens: eod, cob and cop mean the reference day itself, while eow, eom,
        /// eoq and eoy mean the end of the week, month, quarter or year as in TryEndOfPeriod.
        /// </summary>
        private static bool TryParseShorthandPeriod(string token, CultureInfo culture, DateTime reference, out DateTime date)
        {
            switch (token)
            {
                case "eod":
                case "cob":
                case "cop":
                    date = reference;
                    return true;
                case "eow":
                    date = EndOfWeek(StartOfWeek(reference, culture));
                    return true;
                case "eom":
                    date = EndOfMonth(reference);
                    return true;
                case "eoq":
                    date = EndOfQuarter(reference);
                    return true;
                case "eoy":
                    date = new DateTime(reference.Year, 12, 31);
                    return true;
                default:
                    date = default(DateTime);
                    return false;
            }
        }

        /// <summary>
        /// An ordinal day number means the next time that day occurs on or after reference. That is
        /// this month if the day has not passed and the month is long enough, otherwise the first
        /// following month with that many days. Example: on the 20th, 15th means the 15th of next
        /// month, and 30th read in February moves to March. Numbers outside 1–31 fail.
        /// </summary>
        private static bool TryParseOrdinalDay(string token, DateTime reference, out DateTime date)
        {
            date = default(DateTime);
            Match match = Regex.Match(token, @"^(\d{1,2})(st|nd|rd|th)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }
            int day = int.Parse(match.Groups[1].Value);
            if (day < 1 || day > 31)
            {
                return false;
            }
            DateTime month = new DateTime(reference.Year, reference.Month, 1);
            if (day > DateTime.DaysInMonth(month.Year, month.Month) || new DateTime(month.Year, month.Month, day) < reference)
            {
                month = month.AddMonths(1);
                while (day > DateTime.DaysInMonth(month.Year, month.Month))
                {
                    month = month.AddMonths(1);
                }
            }
            date = new DateTime(month.Year, month.Month, day);
            return true;
        }

        /// <summary>
        /// Compact duration token: optional days, hours (decimals allowed) and minutes in that
        /// order, any case, with at least one present. Example: 2d4h is 2 × 1440 + 4 × 60 = 3120,
        /// and 1.5h is 90. Hours are parsed with the invariant culture, so the decimal mark is a
        /// dot.
        /// </summary>
        private static bool TryParseDuration(string token, out int minutes)
        {
            minutes = 0;
            Match match = Regex.Match(token, @"^(?:(\d+)d)?(?:(\d+(?:\.\d+)?)h)?(?:(\d+)m)?$", RegexOptions.IgnoreCase);
            if (!match.Success || (!match.Groups[1].Success && !match.Groups[2].Success && !match.Groups[3].Success))
            {
                return false;
            }
            if (match.Groups[1].Success)
            {
                minutes += int.Parse(match.Groups[1].Value) * 1440;
            }
            if (match.Groups[2].Success)
            {
                double hours = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                minutes += (int)Math.Round(hours * 60, MidpointRounding.AwayFromZero);
            }
            if (match.Groups[3].Success)
            {
                minutes += int.Parse(match.Groups[3].Value);
            }
            return true;
        }

        /// <summary>
        /// Tries the current culture first and then the invariant one, so where the culture uses a
        /// decimal comma both 1,5 and 1.5 parse.
        /// </summary>
        private static bool TryParseDurationValue(string token, out double value)
        {
            return double.TryParse(token, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Picks the unit by first letter only: h… is 60 minutes, m… is 1 and d… is 1440, so "hrs",
        /// "mins" and "days" all work, and so does any other word starting with those letters.
        /// </summary>
        private static bool TryParseDurationUnit(string token, out int unitMinutes)
        {
            string lower = token.ToLowerInvariant();
            if (lower.StartsWith("h"))
            {
                unitMinutes = 60;
                return true;
            }
            if (lower.StartsWith("m"))
            {
                unitMinutes = 1;
                return true;
            }
            if (lower.StartsWith("d"))
            {
                unitMinutes = 1440;
                return true;
            }
            unitMinutes = 0;
            return false;
        }
    }
}
