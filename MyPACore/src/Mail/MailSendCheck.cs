using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace MyPA.Mail
{
    /// <summary>Someone the mail goes to, or someone on the thread it answers.</summary>
    public sealed class MailSendRecipient
    {
        public MailSendRecipient(string address, string name, bool knownBefore = true)
        {
            Address = address ?? string.Empty;
            Name = name ?? string.Empty;
            KnownBefore = knownBefore;
        }

        public string Address { get; }
        public string Name { get; }

        /// <summary>Whether this address has been written to before.</summary>
        public bool KnownBefore { get; }
    }

    /// <summary>Against what the mail is being weighed.</summary>
    /// <remarks>
    /// Carried on its own, and kept free of Outlook objects, so what the checks decide can be settled
    /// from plain values. Everything here defaults to the reasonable answer, so a caller that knows nothing
    /// of the thread still gets the checks that need nothing but the body.
    /// </remarks>
    public sealed class MailSendCheckInput
    {
        /// <summary>How the mail was made: new, a reply, a forward or a meeting response.</summary>
        public MailComposeKind Kind { get; set; }

        /// <summary>Whether the message being answered arrived with this mailbox on its Bcc line.</summary>
        public bool ReceivedAsBcc { get; set; }

        public string Html { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;

        public IReadOnlyList<MailSendRecipient> To { get; set; } = Array.Empty<MailSendRecipient>();
        public IReadOnlyList<MailSendRecipient> Cc { get; set; } = Array.Empty<MailSendRecipient>();
        public IReadOnlyList<MailSendRecipient> Bcc { get; set; } = Array.Empty<MailSendRecipient>();

        /// <summary>The people on the message being answered, before this mail changed anyone.</summary>
        public IReadOnlyList<MailSendRecipient> Thread { get; set; } = Array.Empty<MailSendRecipient>();

        public IReadOnlyList<long> FileSizes { get; set; } = Array.Empty<long>();

        /// <summary>When the mail would go: what the dates check measures "tomorrow" and "Friday" from.</summary>
        public DateTime Now { get; set; } = DateTime.Now;

        /// <summary>When the mail is scheduled to go, or null for right away.</summary>
        public DateTime? SendAt { get; set; }

        /// <summary>The domains of the organisation sending, which make the rest of the world outside it.</summary>
        /// <remarks>Left empty, nothing counts as outside. An address with no domain at all is inside.</remarks>
        public IReadOnlyCollection<string> OwnDomains { get; set; } = Array.Empty<string>();

        /// <summary>Finds the words that look misspelt in a text, or null when spelling is not checked.</summary>
        public Func<string, IReadOnlyList<string>> Misspelled { get; set; }

        /// <summary>First names known to belong to people, which lets the greeting check tell a name from any other word.</summary>
        public ISet<string> KnownFirstNames { get; set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The identifiers of the checks switched off; every check not named here runs.</summary>
        /// <remarks>A name that is no check's is simply ignored.</remarks>
        public ISet<string> Off { get; set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class MailSendIssue
    {
        public MailSendIssue(string id, string text, MailSendFix fix = MailSendFix.None,
                             string fixLabel = null, IReadOnlyList<MailSendRecipient> people = null)
        {
            Id = id;
            Text = text;
            Fix = fix;
            FixLabel = fixLabel;
            People = people ?? Array.Empty<MailSendRecipient>();
        }

        public string Id { get; }
        public string Text { get; }
        public MailSendFix Fix { get; }
        public string FixLabel { get; }
        public IReadOnlyList<MailSendRecipient> People { get; }
    }

    public sealed class MailSendCheck
    {
        public MailSendCheck(string id, string label, bool onByDefault = true)
        {
            Id = id;
            Label = label;
            OnByDefault = onByDefault;
        }

        public string Id { get; }
        public string Label { get; }
        public bool OnByDefault { get; }
    }

    /// <summary>
    /// The checks run against a mail before it goes.
    /// </summary>
    /// <remarks>
    /// A pass, not a gate: each finding is reported, and what to do about it is left to the caller. Kept
    /// pure of Outlook: the caller reads recipients, attachments and the clock out of its item and hands
    /// them here, so what the checks decide is settled without one.
    /// </remarks>
    public static class MailSendChecks
    {
        public const string Attachment = "attachment";
        public const string NoSubject = "subject";
        public const string Empty = "empty";
        public const string Placeholder = "placeholder";
        public const string Greeting = "greeting";
        public const string Dates = "dates";
        public const string Mentioned = "mentioned";
        public const string Dropped = "dropped";
        public const string BigList = "biglist";
        public const string External = "external";
        public const string BccReplyAll = "bcc";
        public const string LargeFiles = "large";
        public const string OutOfHours = "late";
        public const string Spelling = "spelling";

        /// <summary>
        /// How many of the suspect words the spelling issue names before it counts the rest.
        /// </summary>
        public const int SpellingNamed = 5;
        public const int BigListSize = 10;

        public const long LargeBytes = 10 * 1024 * 1024;

        public static readonly IReadOnlyList<MailSendCheck> All = new[]
        {
            new MailSendCheck(Attachment, "It mentions an attachment, but nothing is attached"),
            new MailSendCheck(NoSubject, "It has no subject"),
            new MailSendCheck(Empty, "Nothing is written in it"),
            new MailSendCheck(Spelling, "A word in what you wrote is misspelt (the quoted email is not checked)"),
            new MailSendCheck(Placeholder, "A placeholder is left in: [name], XXX, TBC, <insert…>"),
            new MailSendCheck(Greeting, "The greeting names someone who is not on it"),
            new MailSendCheck(Dates, "A date does not add up: a weekday and date that disagree, or “tomorrow” in an email sent later"),
            new MailSendCheck(Mentioned, "Someone @mentioned is not on it"),
            new MailSendCheck(Dropped, "Someone in the thread was taken off a Reply All"),
            new MailSendCheck(BigList, "A Reply All goes to more than " + BigListSize + " people"),
            new MailSendCheck(External, "It goes outside your organisation, to someone new or with “confidential” in it", onByDefault: false),
            new MailSendCheck(BccReplyAll, "A Reply All to a message you were Bcc'd on"),
            new MailSendCheck(LargeFiles, "The attachments come to more than " + (LargeBytes / (1024 * 1024)) + " MB"),
            new MailSendCheck(OutOfHours, "It goes late at night or at the weekend", onByDefault: false)
        };

        static readonly Regex AttachmentWords = new Regex(
            @"\b(attach(ed|ment|ments|ing)?|enclosed|enclosing|pfa|please find (the )?(file|document|spreadsheet|slides|deck|report)s?|see the (file|document|spreadsheet|slides|deck)s?|i('ve| have) (included|added) the (file|document|spreadsheet|slides|deck|report)s?)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>What a template somebody forgot to fill in reads as.</summary>
        static readonly Regex Placeholders = new Regex(
            @"\[[^\[\]\n]{1,40}\]|\bX{3,}\b|\bTB[CDA]\b|<\s*(insert|add|name|date)[^<>\n]{0,40}>|\{\{[^{}\n]{1,40}\}\}|\?\?\?+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Greeting words that are never somebody's name on the way in.</summary>
        /// <remarks>
        /// "Hi all", "Hello again", "Dear colleagues" are openers, not addressees.
        /// </remarks>
        static readonly HashSet<string> NotNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "all", "team", "everyone", "everybody", "both", "there", "folks", "guys", "you", "again", "and", "sir", "madam",
            "colleagues", "friends"
        };

        static readonly string[] Months =
        {
            "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"
        };

        /// <summary>A weekday named next to a calendar date — "Friday 26 April", "Friday 26th of April".</summary>
        /// <remarks>The month is optional: a bare day of the month is taken as a date too.</remarks>
        static readonly Regex WeekdayAndDate = new Regex(
            @"\b(?<wd>mon|tue|tues|wed|weds|thu|thur|thurs|fri|sat|sun)(day|nesday|sday|urday|rsday)?\s+(the\s+)?(?<d>\d{1,2})(st|nd|rd|th)?(\s+(of\s+)?(?<m>jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]*)?\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>The identifiers a stored setting names, trimmed of the spaces a comma list picks up.</summary>
        /// <remarks>
        /// Named unknowns pass through untouched, so a setting naming a check this build does not know
        /// still applies to a build that does.
        /// </remarks>
        public static ISet<string> ParseOff(string setting)
        {
            return new HashSet<string>((setting ?? string.Empty).Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The same set in the form the setting is stored in.</summary>
        public static string FormatOff(IEnumerable<string> off)
        {
            return string.Join(",", (off ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        public static bool IsOutOfHours(DateTime at)
        {
            // Early hours count too: 20:00–06:59 is outside, and so is the whole weekend.
            return at.DayOfWeek == DayOfWeek.Saturday || at.DayOfWeek == DayOfWeek.Sunday
                || at.Hour < 7 || at.Hour >= 20;
        }

        /// <summary>The next working day's morning, for the "Next morning" action.</summary>
        public static DateTime NextWorkingMorning(DateTime after)
        {
            // Before 07:00 the same day's morning is still ahead; from 07:00 on it is tomorrow.
            // Friday 21:00 gives Saturday, which the loop moves on to Monday 08:00.
            DateTime day = after.Hour < 7 ? after.Date : after.Date.AddDays(1);
            while (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)
                day = day.AddDays(1);
            // 08:00 always passes IsOutOfHours, so scheduling to this time never raises the late
            // check again.
            return day.AddHours(8);
        }

        public static IReadOnlyList<MailSendIssue> Run(MailSendCheckInput input)
        {
            var issues = new List<MailSendIssue>();
            if (input == null)
                return issues;

            // A null Off set means every check runs.
            ISet<string> off = input.Off ?? new HashSet<string>();
            Func<string, bool> on = id => !off.Contains(id);

            string text = PlainText(input.Html);

            // Bcc counts as being on the mail, so someone moved from To to Bcc is neither dropped
            // nor missing from a mention.
            var recipients = input.To.Concat(input.Cc).Concat(input.Bcc).ToList();
            var addresses = new HashSet<string>(recipients.Select(r => Normal(r.Address)),
                                                StringComparer.Ordinal);

            // A forward is recognised by its subject prefix as well as by its kind, so a forward
            // made some other way is still spared the empty-body check.
            bool isForward = input.Kind == MailComposeKind.Forward
                             || Regex.IsMatch(input.Subject ?? string.Empty, @"^\s*(fw|fwd)\s*:",
                                              RegexOptions.IgnoreCase);
            // A meeting response says yes, no or maybe; it is not held to the checks of a written mail.
            bool isMeetingResponse = MailComposeKinds.IsMeetingResponse(input.Kind);

            // The attachment check looks at FileSizes alone: any file, even of zero bytes,
            // silences it.
            if (on(Attachment) && !isMeetingResponse && input.FileSizes.Count == 0 && MentionsAttachment(text))
            {
                issues.Add(new MailSendIssue(Attachment,
                    "It mentions an attachment, but nothing is attached.",
                    MailSendFix.Attach, "Attach…"));
            }

            if (on(NoSubject) && IsEmptySubject(input.Subject))
            {
                issues.Add(new MailSendIssue(NoSubject, "It has no subject.",
                    MailSendFix.Subject, "Add one"));
            }

            // Whitespace only, including non-breaking spaces PlainText has turned into plain
            // spaces, counts as empty.
            if (on(Empty) && !isForward && !isMeetingResponse && text.Trim().Length == 0)
            {
                issues.Add(new MailSendIssue(Empty, "Nothing is written in it.",
                    MailSendFix.Text, "Write"));
            }

            if (on(Spelling) && input.Misspelled != null)
            {
                // Recipients' own names are never reported as misspelt, nor are the known first
                // names; the set is copied so adding to it leaves the caller's set alone.
                var names = new HashSet<string>(input.KnownFirstNames ?? new HashSet<string>(),
                                                StringComparer.OrdinalIgnoreCase);
                foreach (MailSendRecipient recipient in recipients)
                {
                    // Display names split on anything that is not a letter, apostrophe or hyphen:
                    // "O'Brien, Mary-Jane" yields "O'Brien" and "Mary-Jane". A recipient with no
                    // name gives the parts of its address instead.
                    foreach (string part in Regex.Split(Display(recipient) ?? string.Empty, @"[^\p{L}'’-]+"))
                    {
                        if (part.Length > 0)
                            names.Add(part);
                    }
                }

                List<string> suspect = (input.Misspelled(text) ?? Array.Empty<string>())
                    .Where(w => names.Contains(w.Trim()) == false).ToList();

                if (suspect.Count > 0)
                {
                    // At most SpellingNamed words are shown: with 8 suspects, five are named and "
                    // and 3 more" follows.
                    string shown = string.Join(", ", suspect.Take(SpellingNamed).Select(w => "“" + w + "”"));
                    string more = suspect.Count > SpellingNamed ? string.Format(" and {0} more", suspect.Count - SpellingNamed) : string.Empty;

                    issues.Add(new MailSendIssue(Spelling,
                        (suspect.Count == 1 ? "A word looks misspelt: " : "Some words look misspelt: ") + shown + more + ".",
                        MailSendFix.Text, "Show me"));
                }
            }

            if (on(Placeholder))
            {
                // Only the first placeholder found is reported, even when there are several.
                Match match = Placeholders.Match(text);
                if (match.Success)
                    issues.Add(new MailSendIssue(Placeholder,
                        "“" + match.Value.Trim() + "” looks like a placeholder left in.",
                        MailSendFix.Text, "Show me"));
            }

            if (on(Greeting))
            {
                string named = GreetedName(text);
                // A name is reported only when it is in KnownFirstNames, so a capitalised word
                // that is not a known name, such as a subject word after "Morning", never raises
                // this.
                if (named != null && input.KnownFirstNames.Contains(named)
                    && recipients.Any(r => FirstNameOf(r).Equals(named, StringComparison.OrdinalIgnoreCase)) == false)
                {
                    issues.Add(new MailSendIssue(Greeting,
                        "It says “" + named + "”, but no " + named + " is on it.",
                        MailSendFix.Text, "Show me"));
                }
            }

            if (on(Dates))
            {
                // Only the first date problem is reported; DateProblem stops at the first
                // disagreement.
                string problem = DateProblem(text, input.SendAt, input.Now);
                if (problem != null)
                    issues.Add(new MailSendIssue(Dates, problem, MailSendFix.Text, "Show me"));
            }

            if (on(Mentioned))
            {
                // Mentions are read from the HTML, not the plain text, because the mention markup
                // is lost once tags are stripped.
                var missing = MailComposeHtml.MentionedAddresses(input.Html)
                    .Where(a => addresses.Contains(Normal(a)) == false).ToList();

                if (missing.Count > 0)
                {
                    var people = missing.Select(a => new MailSendRecipient(a, a)).ToList();
                    issues.Add(new MailSendIssue(Mentioned,
                        "You @mentioned " + List(missing) + ", who " + (missing.Count == 1 ? "is" : "are") + " not on it.",
                        MailSendFix.AddMentioned, "Add to To", people));
                }
            }

            if (on(Dropped) && input.Kind == MailComposeKind.ReplyAll)
            {
                // Thread members without an address are skipped, and the same address seen twice
                // in the thread is reported once, under its first appearance.
                var dropped = input.Thread
                    .Where(r => string.IsNullOrWhiteSpace(r.Address) == false
                        && addresses.Contains(Normal(r.Address)) == false)
                    .GroupBy(r => Normal(r.Address)).Select(g => g.First())
                    .ToList();

                if (dropped.Count > 0)
                {
                    issues.Add(new MailSendIssue(Dropped,
                        List(dropped.Select(Display)) + " " + (dropped.Count == 1 ? "was" : "were")
                            + " on the thread but " + (dropped.Count == 1 ? "is" : "are") + " not on this reply.",
                        MailSendFix.AddDropped, dropped.Count == 1 ? "Add back" : "Add them back", dropped));
                }
            }

            // Bcc is not counted, since Bcc recipients are not shown to the others; 11 people on
            // To and Cc are enough to raise it.
            if (on(BigList) && input.Kind == MailComposeKind.ReplyAll
                && input.To.Count + input.Cc.Count > BigListSize)
            {
                issues.Add(new MailSendIssue(BigList,
                    $"Reply All to {input.To.Count + input.Cc.Count} people.",
                    MailSendFix.SenderOnly, "Reply to sender only"));
            }

            if (on(External))
            {
                // "Confidential" only matters to somebody outside the organisation; with it, every
                // outside recipient counts, not only the ones never written to before.
                bool confidential = Regex.IsMatch(text,
                    @"\b(confidential|private and confidential|strictly private|not for (onward )?distribution)\b",
                    RegexOptions.IgnoreCase);

                // With "confidential" in the text, every outside recipient is listed; without it,
                // only those never written to before.
                var outside = recipients
                    .Where(r => IsOutside(r.Address, input.OwnDomains) && (confidential || r.KnownBefore == false))
                    .ToList();

                if (outside.Count > 0)
                {
                    issues.Add(new MailSendIssue(External,
                        confidential
                            ? "It says “confidential” and goes outside your organisation, to "
                                + List(outside.Select(Display)) + "."
                            : "It goes outside your organisation, to "
                                + List(outside.Select(Display)) + ", whom you have not written to before."));
                }
            }

            // Needs more than one recipient, so a Reply All that ends up going to the sender alone
            // is not flagged.
            if (on(BccReplyAll) && input.ReceivedAsBcc && input.Kind == MailComposeKind.ReplyAll && recipients.Count > 1)
            {
                issues.Add(new MailSendIssue(BccReplyAll,
                    "You were Bcc'd on the message: Reply All shows everyone you saw it.",
                    MailSendFix.SenderOnly, "Reply to sender only"));
            }

            if (on(LargeFiles))
            {
                // With no files the sum is 0, so no issue; the limit is strict, so exactly 10 MB
                // passes.
                long total = input.FileSizes.Sum();
                if (total > LargeBytes)
                {
                    issues.Add(new MailSendIssue(LargeFiles,
                        $"The attachments come to {total / (1024.0 * 1024.0):0.#} MB, which some mail servers turn away."));
                }
            }

            // A scheduled mail is not judged by the time it is written; only a mail going right
            // away is.
            if (on(OutOfHours) && input.SendAt == null && IsOutOfHours(input.Now))
            {
                DateTime next = NextWorkingMorning(input.Now);
                issues.Add(new MailSendIssue(OutOfHours,
                    (input.Now.DayOfWeek == DayOfWeek.Saturday || input.Now.DayOfWeek == DayOfWeek.Sunday)
                        ? "It's the weekend." : "It's late.",
                    MailSendFix.SendNextMorning, "Send " + next.ToString("ddd HH:mm", CultureInfo.CurrentCulture)));
            }

            return issues;
        }

        /// <summary>What the body reads as, without the markup a rendered note carries.</summary>
        /// <remarks>
        /// The checks above look for WORDS — a mention of an attachment, a name in the way somebody is
        /// greeted, a placeholder, a date — and a tag is not a word.
        /// </remarks>
        public static string PlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            // Breaks and block ends become new lines before tags are removed, so the greeting
            // stays alone on the first line and words in separate paragraphs are not run together.
            string noBreaks = Regex.Replace(html, @"<br\s*/?>|</p>|</li>", "\n", RegexOptions.IgnoreCase);
            string noTags = Regex.Replace(noBreaks, @"<[^>]+>", string.Empty);

            // Entities are decoded after the tags are stripped, so an encoded "&lt;insert
            // name&gt;" survives as text for the placeholder check rather than being removed as a
            // tag.
            return WebUtility.HtmlDecode(noTags).Replace('\u00A0', ' ');
        }

        /// <summary>Whether the words being written say somebody was meant to receive something.</summary>
        public static bool MentionsAttachment(string text)
        {
            return AttachmentWords.IsMatch(text ?? string.Empty);
        }

        public static bool IsEmptySubject(string subject)
        {
            // A subject of prefixes alone, such as "RE: FW:", counts as having none.
            return string.IsNullOrWhiteSpace(subject)
                || Regex.IsMatch(subject, @"^\s*((re|fw|fwd|aw|sv|wg)\s*:\s*)+$", RegexOptions.IgnoreCase);
        }

        /// <summary>The name a message opens by addressing somebody, or null if it opens some other way.</summary>
        /// <remarks>
        /// The first capitalised WORD after the greeting on the first line that has any text;
        /// <see cref="NotNames"/> exists because "Hi All" and "Hello Again" are openers, not addressees.
        /// </remarks>
        public static string GreetedName(string text)
        {
            // Only the first line with text is looked at; a greeting on a later line is not found.
            string first = (text ?? string.Empty).Split('\n')
                .Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            if (first == null) return null;

            Match m = Regex.Match(first,
                @"^(?i:hi|hello|hey|dear|morning|good morning|good afternoon|good evening|afternoon|evening)\s+([A-Z][\p{L}'\-]+)\b");
            if (m.Success == false) return null;

            var name = m.Groups[1].Value;
            return NotNames.Contains(name) ? null : name;
        }

        /// <summary>The name somebody is addressed by, out of <see cref="MailSendRecipient"/>.</summary>
        /// <remarks>
        /// The display name's first word, or failing that the first part of the address before the "@".
        /// </remarks>
        public static string FirstNameOf(MailSendRecipient recipient)
        {
            string name = (recipient?.Name ?? string.Empty).Trim();
            // A "Last, First" display name puts the given name after the comma.
            if (name.Contains(",")) name = name.Substring(name.IndexOf(',') + 1).Trim();
            if (name.Length > 0 && name.Contains("@") == false)
                return name.Split(' ')[0];

            string address = recipient?.Address ?? string.Empty;
            int at = address.IndexOf('@');
            string local = at > 0 ? address.Substring(0, at) : address;
            return local.Split('.', '_', '-')[0];
        }

        /// <summary>
        /// Whether a date the message gives does not agree with the date it says it is.
        /// </summary>
        /// <remarks>
        /// Two disagreements are asked about: "today", "tonight", "tomorrow" or "this morning" in a mail
        /// scheduled to go on another day, and a weekday named next to a date that falls on a different
        /// weekday. Whether a date has passed is not asked.
        /// </remarks>
        public static string DateProblem(string text, DateTime? sendAt, DateTime now)
        {
            text = text ?? string.Empty;

            // The relative words are only checked when the mail is scheduled for another calendar
            // day than today.
            if (sendAt.HasValue && sendAt.Value.Date != now.Date)
            {
                Match m = Regex.Match(text, @"\b(today|tonight|tomorrow|this (morning|afternoon|evening))\b",
                                      RegexOptions.IgnoreCase);
                if (m.Success)
                    return "It says “" + m.Value + "”, but it goes on " + sendAt.Value.ToString("dddd d MMMM", System.Globalization.CultureInfo.CurrentCulture) + ".";
            }

            foreach (Match m in WeekdayAndDate.Matches(text))
            {
                int day = int.Parse(m.Groups["d"].Value, System.Globalization.CultureInfo.InvariantCulture);
                // The pattern allows up to two digits, so 0 and 32 to 99 are dropped here before
                // any date is built.
                if (day < 1 || day > 31) continue;

                // The month group matches names like "september"; its first three letters find the
                // month number, and no month gives 0, which Resolve reads as "this month or next".
                DateTime? date = Resolve(day, m.Groups["m"].Success
                    ? Array.IndexOf(Months, m.Groups["m"].Value.Substring(0, 3).ToLowerInvariant()) + 1 : 0, now);
                if (date == null) continue;

                DayOfWeek said = WeekdayOf(m.Groups["wd"].Value);
                if (date.Value.DayOfWeek != said)
                    return "It says “" + m.Value.Trim() + "”, but " + date.Value.ToString("d MMMM", System.Globalization.CultureInfo.CurrentCulture) + " is a " + date.Value.ToString("dddd", System.Globalization.CultureInfo.CurrentCulture) + ".";
            }

            return null;
        }

        /// <summary>The date a day of the month, and optionally a month, most plausibly refers to.</summary>
        static DateTime? Resolve(int day, int month, DateTime now)
        {
            // A day the month does not have, such as 31 in April, gives null, and the match is
            // skipped rather than thrown out as an error.
            DateTime? Make(int year, int m) => day <= DateTime.DaysInMonth(year, m) ? new DateTime(year, m, day) : (DateTime?)null;

            if (month > 0)
            {
                // A date more than two months gone this year means next year's.
                DateTime? sooner = Make(now.Year, month);
                // On 15 June, "1 April" means next year's, since it is before 15 April; "1 May"
                // stays this year's.
                return sooner != null && sooner.Value < now.Date.AddMonths(-2) ? Make(now.Year + 1, month) : sooner;
            }

            DateTime? thisMonth = Make(now.Year, now.Month);
            // With no month, a day up to a week gone stays in this month: on the 20th, "Friday 14"
            // is this month's, "Friday 10" next month's.
            if (thisMonth != null && thisMonth.Value >= now.Date.AddDays(-7)) return thisMonth;

            // Moving forward from the first day of this month keeps AddMonths from clipping, so
            // the month after January is February even on 31 January.
            DateTime next = now.Date.AddMonths(1);
            return Make(next.Year, next.Month);
        }

        static DayOfWeek WeekdayOf(string word)
        {
            // Every pattern alternative has at least three letters, so Substring cannot go past
            // the end; "sun" falls to the default.
            switch (word.ToLowerInvariant().Substring(0, 3))
            {
                case "mon": return DayOfWeek.Monday;
                case "tue": return DayOfWeek.Tuesday;
                case "wed": return DayOfWeek.Wednesday;
                case "thu": return DayOfWeek.Thursday;
                case "fri": return DayOfWeek.Friday;
                case "sat": return DayOfWeek.Saturday;
                default: return DayOfWeek.Sunday;
            }
        }

        static string Normal(string address) =>
            (address ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>Whether an address is outside the sending organisation (MailSendCheckInput).</summary>
        /// <remarks>
        /// No domains at all means the question cannot be put honestly, so nothing is outside. An
        /// address without an "@" is inside too; any other is inside whenever its domain matches one
        /// of the organisation's, its subdomains included.
        /// </remarks>
        public static bool IsOutside(string address, IReadOnlyCollection<string> ownDomains)
        {
            if (string.IsNullOrWhiteSpace(address) || ownDomains == null || ownDomains.Count == 0) return false;

            // The last "@" is used, so a local part quoted with an "@" in it still gives the right
            // domain.
            int at = address.LastIndexOf('@');
            if (at < 0) return false;

            string domain = address.Substring(at + 1).Trim().ToLowerInvariant();
            // The compare is exact and ordinal, so the own domains are expected in lower case;
            // "mail.example.com" is inside when "example.com" is own, but "badexample.com" is not.
            return ownDomains.Any(own => domain == own || domain.EndsWith("." + own, StringComparison.Ordinal)) == false;
        }

        static string Display(MailSendRecipient r)
        {
            return string.IsNullOrWhiteSpace(r.Name) ? r.Address : r.Name;
        }

        static string List(IEnumerable<string> names)
        {
            var all = names.ToList();
            if (all.Count <= 1) return all.FirstOrDefault() ?? string.Empty;
            // More than three names are cut to three: five names read "A, B, C and 2 more".
            if (all.Count > 3) return string.Join(", ", all.Take(3)) + " and " + (all.Count - 3) + " more";

            return string.Join(", ", all.Take(all.Count - 1)) + " and " + all.Last();
        }
    }
}
