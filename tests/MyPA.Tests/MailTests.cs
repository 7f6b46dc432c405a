/*
 * Exercises the mail layer through its static entry points. MailQueryParser turns search-box text
 * into a query object and formats it back to text. EmailReader turns HTML or plain-text mail into
 * a reader document of blocks and styled runs. MailHtml.PrepareHtml removes event handlers from
 * mail markup, and MailFileKinds maps a file extension to a kind. Each test builds its own input
 * and checks only the returned result, so no state or call order links the tests.
 */
using System;
using System.Linq;
using MyPA.Mail;
using MyPA.Mail.Reader;
using Xunit;

namespace MyPA.Tests
{
    public class MailTests
    {
        [Fact]
        public void SearchBoxTextBecomesAQuery()
        {
            // Recognised operators are taken out of the text, and the quoted from value keeps its
            // inner space. The two plain words left over are joined in their original order with a
            // single space, which is what Words is expected to hold.
            var query = MailQueryParser.Parse("budget from:\"Ann Lee\" has:attachment when:week after:2026-03-01 draft");

            Assert.Equal("budget draft", query.Words);
            Assert.Equal("Ann Lee", query.PersonName);
            Assert.Equal(MailPersonRole.From, query.PersonRole);
            Assert.True(query.HasAttachment);
            Assert.Equal(MailWhen.ThisWeek, query.When);
            Assert.Equal(new DateTime(2026, 3, 1), query.After);
        }

        [Theory]
        [InlineData("to:ann@example.com", MailPersonRole.To)]
        [InlineData("with:ann@example.com", MailPersonRole.With)]
        public void AnAddressIsNotAName(string text, MailPersonRole role)
        {
            // A value that is an address goes into PersonAddresses as a one-element list and
            // leaves PersonName null. The operator still sets the role.
            var query = MailQueryParser.Parse(text);
            Assert.Null(query.PersonName);
            Assert.Equal(new[] { "ann@example.com" }, query.PersonAddresses);
            Assert.Equal(role, query.PersonRole);
        }

        [Theory]
        [InlineData("from: is:maybe when:soon before:notadate has:pictures", "from: is:maybe when:soon before:notadate has:pictures")]
        [InlineData("", "")]
        [InlineData(null, "")]
        public void UnknownOrEmptyTokensStayAsWords(string text, string words)
        {
            // An operator with an empty value, an unknown keyword or a value that cannot be parsed
            // is not consumed, so the whole text survives in Words. Null input is treated like an
            // empty string, so Words is empty rather than null.
            var query = MailQueryParser.Parse(text);
            Assert.Equal(words, query.Words);
            Assert.Equal(MailWhen.Any, query.When);
            Assert.Null(query.Before);
        }

        [Fact]
        public void FormatReadsBackTheSameQuery()
        {
            var query = MailQueryParser.Parse("in:Archive is:unread category:\"Big deal\" report");
            // The round trip only works if Format quotes values containing spaces, such as the
            // category, so that the second Parse recovers them unchanged.
            var again = MailQueryParser.Parse(MailQueryParser.Format(query));
            Assert.Equal("Archive", again.Folder);
            Assert.True(again.Unread);
            Assert.Equal("Big deal", again.Category);
            Assert.Equal("report", again.Words);
        }

        [Fact]
        public void WhenWordOnlyRaisesTheStart()
        {
            var now = new DateTime(2026, 3, 11, 15, 0, 0);   // a Wednesday
            var week = MailQueryParser.Parse("when:week");
            // With only when:week, the range starts at midnight on the Monday of the week that
            // contains now. The Wednesday given as now yields the Monday two days earlier.
            Assert.Equal(new DateTime(2026, 3, 9), week.Range(now).after);
            var later = MailQueryParser.Parse("when:month after:2026-03-05");
            // The month start implied by when:month falls before the explicit after: date. The
            // later of the two wins, so a when word can only raise the start.
            Assert.Equal(new DateTime(2026, 3, 5), later.Range(now).after);
        }

        [Fact]
        public void MailHtmlBecomesTheReadersDocument()
        {
            // The markup mixes a heading, inline bold, a two-item list and a link, so one parse
            // checks block kinds, run styles and link targets together.
            var doc = EmailReader.FromHtml("<html><body><h1>Plan</h1><p>Hello <b>Ann</b>,</p>"
                + "<ul><li>one</li><li>two</li></ul><p><a href=\"https://example.com/x\">the file</a></p></body></html>");

            Assert.False(doc.IsEmpty);
            Assert.Equal(ReaderBlockKind.Heading, doc.Body[0].Kind);
            Assert.Equal("Plan", doc.Body[0].PlainText.Trim());
            var hello = doc.Body.First(b => b.PlainText.Contains("Hello"));
            // Style is a flags value, so bold is tested with a bitwise AND rather than with
            // equality.
            Assert.Contains(hello.Runs, r => r.Text.Contains("Ann") && (r.Style & ReaderStyle.Bold) != 0);
            Assert.Equal(2, doc.Body.Count(b => b.Kind == ReaderBlockKind.ListItem));
            Assert.Contains(doc.Body.SelectMany(b => b.Runs), r => r.Link == "https://example.com/x");
        }

        [Fact]
        public void EventAttributesAreTakenOffAMailsTags()
        {
            // Only the handler attribute must go. The rest of the markup, including the inner bold
            // tag, is expected verbatim.
            string page = MailHtml.PrepareHtml("<p onclick=\"showMenu()\">Hello <b>Ann</b></p>", null);

            Assert.DoesNotContain("onclick", page);
            Assert.Contains("Hello <b>Ann</b></p>", page);
        }

        [Fact]
        public void AQuotedPlainTextMailWithNothingAboveReadsWholeAsTheBody()
        {
            // Every line is quoted, so there is no new text above the quote. The reader keeps the
            // quoted lines as the body instead of moving them to Earlier and leaving the body
            // empty.
            var doc = EmailReader.FromPlainText("> Can we meet on Friday?\n> I have the figures ready.");

            Assert.Empty(doc.Earlier);
            Assert.Contains("Friday", string.Concat(doc.Body.Select(b => b.PlainText)));
            Assert.Contains("figures", string.Concat(doc.Body.Select(b => b.PlainText)));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("   ")]
        [InlineData("<html><body><div style=\"display:none\"></div></body></html>")]
        public void BlankOrEmptyHtmlGivesAnEmptyReading(string html)
        {
            // Null, whitespace-only input and markup whose only element is hidden all count as
            // empty.
            Assert.True(EmailReader.FromHtml(html).IsEmpty);
        }

        [Theory]
        [InlineData(".DOCX", MailFileKind.Document)]
        [InlineData(".csv", MailFileKind.Spreadsheet)]
        [InlineData(".pdf", MailFileKind.Pdf)]
        [InlineData(".zip", MailFileKind.Other)]
        [InlineData(null, MailFileKind.Other)]
        public void AttachmentKindByExtension(string extension, MailFileKind kind)
        {
            // Matching ignores case, as the upper-case extension shows. Unknown and null
            // extensions fall back to Other.
            Assert.Equal(kind, MailFileKinds.Of(extension));
        }
    }
}
