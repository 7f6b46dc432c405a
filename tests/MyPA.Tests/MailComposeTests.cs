using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Mail;
using MyPA.Planning;
using Xunit;

namespace MyPA.Tests
{
    public class MailComposeTests
    {
        // A Wednesday morning.
        private static readonly DateTime Wed = new DateTime(2026, 12, 9, 10, 0, 0);

        // ---- Follow-up on send: registered on the draft, noted as it goes, claimed by its sent copy ----

        private static PendingFollowUp FollowUp(string draft, Action<object> apply) => new PendingFollowUp
        {
            DraftEntryId = draft,
            SearchKey = "S1",
            ConversationIndex = "C1",
            Subject = "Budget",
            Apply = apply,
            RegisteredUtc = Wed,
        };

        [Fact]
        public void AFollowUpIsAppliedOnceToTheSentCopyOfItsDraft()
        {
            var registry = new FollowUpRegistry();
            var applied = new List<string>();
            registry.Register(FollowUp("D1", sent => applied.Add("first")));
            // The compose ribbon registers again when the choice changes: the newest stands.
            registry.Register(FollowUp("d1", sent => applied.Add((string)sent)));
            registry.Register(FollowUp("D2", null));
            Assert.Equal(1, registry.Count);

            // Sending gives the mail a new search key but no conversation index: the old one is kept.
            PendingFollowUp sending = registry.NoteSending("D1", "S2", null, "Budget (v2)", Wed.AddMinutes(1));
            Assert.Equal(new[] { "S2", "C1", "Budget (v2)" }, new[] { sending.SearchKey, sending.ConversationIndex, sending.Subject });

            PendingFollowUp claimed = registry.Claim("s2", null, null, Wed.AddMinutes(2));
            claimed.Apply("sent copy");

            Assert.Equal(new[] { "sent copy" }, applied);
            Assert.Null(registry.Claim("S2", "C1", "Budget (v2)", Wed.AddMinutes(3)));
        }

        [Theory]
        // The subject alone matches only a mail seen being sent, and only for ten minutes.
        [InlineData(true, 10, null, " BUDGET ", true)]
        [InlineData(true, 11, null, "Budget", false)]
        [InlineData(false, 1, null, "Budget", false)]
        // The search key matches without the send having been seen; an empty key never does.
        [InlineData(false, 1, "s1", null, true)]
        [InlineData(true, 1, "", "Other", false)]
        // Eight hours after registering, the follow-up is gone.
        [InlineData(false, 481, "S1", null, false)]
        public void ASentMailClaimsItsFollowUpByKeyOrBySubjectSoonAfterSending(bool noteSent, int minutesLater,
            string searchKey, string subject, bool claimed)
        {
            var registry = new FollowUpRegistry();
            registry.Register(FollowUp("D1", sent => { }));
            if (noteSent) registry.NoteSending("D1", null, null, null, Wed);

            Assert.Equal(claimed, registry.Claim(searchKey, null, subject, Wed.AddMinutes(minutesLater)) != null);
        }

        [Fact]
        public void TurningTheFollowUpOffForgetsItsDraft()
        {
            var registry = new FollowUpRegistry();
            registry.Register(FollowUp("D1", sent => { }));

            registry.Forget("d1");

            Assert.Null(registry.NoteSending("D1", "S1", "C1", "Budget", Wed));
        }

        [Fact]
        public void AFollowUpChosenInTheComposerCarriesADateOnlyWhenOnADate()
        {
            NewMailIntent onDate = NewMailIntent.FollowUpOn(FollowUpWhen.OnDate);
            NewMailIntent nextWeek = NewMailIntent.FollowUpOn(FollowUpWhen.NextWeek, Wed);

            Assert.Equal(DateTime.Today.AddDays(1), onDate.FollowUpDate);
            Assert.Null(nextWeek.FollowUpDate);
            Assert.False(nextWeek.IsNone);
            // Blank categories leave a mail with nothing chosen untouched.
            Assert.True(NewMailIntent.None.WithCategories("  ").IsNone);
            Assert.Equal("Work", NewMailIntent.Link((Tasks.TaskLinkCandidate)null).WithCategories(" Work ").Categories);
        }

        // ---- The composer's send check ----

        private static MailSendRecipient Person(string address, string name) => new MailSendRecipient(address, name);

        [Fact]
        public void TheSendCheckNamesEachSlipInAReplyAll()
        {
            var input = new MailSendCheckInput
            {
                Kind = MailComposeKind.ReplyAll,
                Subject = "RE: Plan",
                Html = "<p>Hi Sam,</p><p>Please see the attached plan, teh one for Friday 10 December. "
                    + "<a id=\"OWAAM1A\" href=\"mailto:Carl@example.com\">@Carl</a></p>",
                To = new[] { Person("ann@example.com", "Ann Lee") },
                Thread = new[] { Person("ANN@example.com", "Ann Lee"), Person("bob@example.com", "Bob Ray") },
                Now = Wed,
                KnownFirstNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Sam", "Ann", "Bob" },
                // A recipient's own name is never reported as misspelt.
                Misspelled = text => new[] { "teh", "Lee" },
                Off = MailSendChecks.ParseOff(" external , late,unknown"),
            };

            IReadOnlyList<MailSendIssue> issues = MailSendChecks.Run(input);

            Assert.Equal(new[] { "attachment", "spelling", "greeting", "dates", "mentioned", "dropped" }, issues.Select(i => i.Id));
            Assert.Contains("“teh”", issues[1].Text);
            Assert.Equal("carl@example.com", issues[4].People.Single().Address);
            Assert.Equal(MailSendFix.AddDropped, issues[5].Fix);
            Assert.Equal("Bob Ray", issues[5].People.Single().Name);
        }

        [Theory]
        [InlineData(MailComposeKind.New, "RE: FW:", "<p>Hello</p>", 0, "2026-12-09 10:00", "subject")]
        // A forward or a meeting response may go with nothing written.
        [InlineData(MailComposeKind.Forward, "FW: Plan", "", 0, "2026-12-09 10:00", "")]
        [InlineData(MailComposeKind.AcceptMeeting, "Accepted: Plan", "", 0, "2026-12-09 10:00", "")]
        [InlineData(MailComposeKind.Reply, "Plan", "<p>&nbsp;</p>", 0, "2026-12-09 10:00", "empty")]
        [InlineData(MailComposeKind.New, "Plan", "<p>Dear &lt;insert name&gt;, TBC</p>", 0, "2026-12-09 10:00", "placeholder")]
        // Any file quiets the attachment check; more than 10 MB of them raises the size check.
        [InlineData(MailComposeKind.New, "Plan", "<p>See attached.</p>", 10240, "2026-12-09 10:00", "")]
        [InlineData(MailComposeKind.New, "Plan", "<p>See attached.</p>", 10241, "2026-12-09 10:00", "large")]
        [InlineData(MailComposeKind.New, "Plan", "<p>Hi all</p>", 0, "2026-12-12 10:00", "late")]
        [InlineData(MailComposeKind.New, "Plan", "<p>Hi all</p>", 0, "2026-12-08 06:59", "late")]
        public void EachCheckFiresOnlyWhereItsRuleApplies(MailComposeKind kind, string subject, string html, int fileKb,
            string now, string expected)
        {
            var input = new MailSendCheckInput
            {
                Kind = kind,
                Subject = subject,
                Html = html,
                To = new[] { Person("ann@example.com", "Ann") },
                FileSizes = fileKb > 0 ? new[] { fileKb * 1024L } : Array.Empty<long>(),
                Now = DateTime.Parse(now),
            };

            Assert.Equal(expected, string.Join(" ", MailSendChecks.Run(input).Select(i => i.Id)));
        }

        [Theory]
        // Friday 21:00 waits for Monday; before seven the same morning is still ahead.
        [InlineData("2026-12-11 21:00", "2026-12-14 08:00")]
        [InlineData("2026-12-08 06:30", "2026-12-08 08:00")]
        [InlineData("2026-12-08 07:00", "2026-12-09 08:00")]
        public void ALateMailCanGoTheNextWorkingMorning(string after, string expected)
        {
            Assert.Equal(DateTime.Parse(expected), MailSendChecks.NextWorkingMorning(DateTime.Parse(after)));
        }

        [Theory]
        [InlineData("See you today", 1, true)]
        [InlineData("See you today", null, false)]
        [InlineData("Friday 11 December", null, false)]
        // No 31 April: nothing to disagree with.
        [InlineData("Friday 31 April", null, false)]
        // No month: the 10th of this month, a Thursday.
        [InlineData("Fri the 10th", null, true)]
        // March is more than two months gone, so next year's: a Monday.
        [InlineData("Monday 1 March", null, false)]
        public void ADateThatDisagreesWithItselfOrTheSendDayIsCaught(string text, int? sendInDays, bool problem)
        {
            DateTime? sendAt = sendInDays.HasValue ? Wed.AddDays(sendInDays.Value) : (DateTime?)null;

            Assert.Equal(problem, MailSendChecks.DateProblem(text, sendAt, Wed) != null);
        }

        // ---- Compose HTML: the draft saved into the item and read back, as the planner does for the composer ----

        [Fact]
        public void ADraftIsSavedAboveTheQuoteAndReadsBackAsWritten()
        {
            const string item = "<html><body><div class=WordSection1><p>Best, Jo</p>"
                + "<div id=\"divRplyFwdMsg\"><p>From: Ann</p></div><p>Earlier words</p></div></body></html>";
            const string typed = "<h1 style='text-align:center'>Plan</h1><script>x()</script>"
                + "<div><b>Bold</b> and <span style=\"color:#F00\">red</span></div>"
                + "loose <img src=\"data:image/png;base64,iVBORw0KGgo=\" width=\"5000\" alt=\"x\"><a href=\"javascript:alert(1)\">bad</a>";

            string clean = MailComposeHtml.Clean(typed);
            string stored = MailComposeHtml.ToContentIds(clean, out IReadOnlyList<MailInlinePicture> pictures);
            string saved = MailComposeHtml.Splice(item, MailComposeHtml.ToEmail(stored, MailComposeHtml.DefaultFont));

            Assert.Equal("<p style=\"text-align:center\">Plan</p>"
                + "<p><strong>Bold</strong> and <span style=\"color:#ff0000\">red</span></p>"
                + "<p>loose <img src=\"data:image/png;base64,iVBORw0KGgo=\" alt=\"x\">bad</p>", clean);
            MailInlinePicture picture = Assert.Single(pictures);
            Assert.Contains("cid:" + picture.ContentId, stored);
            // The region goes first in the Word section, above the signature and the quote, which stay.
            Assert.True(saved.IndexOf(MailComposeHtml.ComposeId) < saved.IndexOf("Best, Jo"));
            Assert.True(MailComposeHtml.HasQuote(saved));
            Assert.Contains("Earlier words", MailComposeHtml.RestOf(saved));
            Assert.DoesNotContain(MailComposeHtml.ComposeId, MailComposeHtml.RestOf(saved));

            // Reading back: still what was written, even once Outlook has changed the markup.
            Assert.True(MailComposeHtml.StillWritten(stored, MailComposeHtml.Checksum(saved.Replace("\n", "\r\n")), saved));
            Assert.True(MailComposeHtml.StillWritten(stored, "stale", saved));
            var dataUrls = MailComposeHtml.PictureIds(stored).ToDictionary(id => id, id => picture.DataUrl);
            Assert.Equal(clean, MailComposeHtml.Clean(MailComposeHtml.FromContentIds(stored, dataUrls)));

            // Saving again replaces the region in place; then the first text no longer accounts for it.
            string again = MailComposeHtml.Splice(saved, MailComposeHtml.ToEmail(MailComposeHtml.Clean("Second"), MailComposeHtml.DefaultFont));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(again, MailComposeHtml.ComposeId).Cast<object>());
            Assert.False(MailComposeHtml.StillWritten(stored, MailComposeHtml.Checksum(saved), again));
        }
    }
}
