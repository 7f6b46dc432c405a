/*
 * Checks the contact store and the in-memory contact book. ContactFile writes records with their
 * sent-mail marks, and the user's decisions, under a fresh temporary folder. A second ContactFile
 * reads them back, so each round trip goes through disk; unreadable and missing files are checked
 * too. ContactBook joins address-book entries, addresses seen in mail and the decisions, and
 * ContactFilter decides which people show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MyPA.Contacts;
using Xunit;

namespace MyPA.Tests
{
    public class ContactsTests : IDisposable
    {
        static readonly DateTime Now = new DateTime(2026, 3, 10, 12, 0, 0);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and
        /// Dispose removes it with its contents.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "mypa-contacts-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Plain UTF-8 conversion is passed for both byte functions, and the clock always returns
        /// Now, so ages such as 800 days are measured from it.
        /// </summary>
        ContactFile NewFile() => new ContactFile(_dir, s => Encoding.UTF8.GetBytes(s), b => Encoding.UTF8.GetString(b), () => Now);

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void ContactBookSavesAndReloads()
        {
            var file = NewFile();
            file.SaveRecords(new[]
                {
                    new ContactRecord("ann@example.com", "Ann Lee", Now.AddDays(-3), 4, new[] { "acct" }),
                    new ContactRecord("old@example.com", "Old Friend", Now.AddDays(-800), 9),
                },
                new Dictionary<string, SentMailMark> { ["acct"] = new SentMailMark { BackfillDone = true, BackfillCount = 50 } });
            file.SaveDecisions(ContactDecisions.None.Hide(new[] { "spam@example.com" })
                .Merge("g1", new[] { "ann@example.com", "ann.lee@example.org" }, "Ann")
                .SetCategory(new[] { "ann@example.com" }, " Clients "));

            var records = NewFile().LoadRecords();
            var decisions = NewFile().LoadDecisions(out bool setAside);

            var ann = Assert.Single(records.Records);   // the record older than two years is dropped
            Assert.Equal("Ann Lee", ann.DisplayName);
            Assert.Equal(4, ann.MessageCount);
            // The mark saved under "acct" is found under "ACCT", so mark keys ignore case.
            Assert.True(records.Marks["ACCT"].BackfillDone);
            Assert.False(setAside);
            Assert.Contains(ContactKey.Normalize("spam@example.com"), decisions.HiddenKeys);
            Assert.Equal("Ann", Assert.Single(decisions.Merges).DisplayName);
            // The category is stored trimmed, and the hidden and category keys are the normalized
            // forms of the addresses.
            Assert.Equal("Clients", decisions.Categories[ContactKey.Normalize("ann@example.com")]);
        }

        [Fact]
        public void UnreadableFilesGiveNothingAndDecisionsAreSetAside()
        {
            var file = NewFile();
            Directory.CreateDirectory(_dir);
            File.WriteAllText(file.RecordsPath, "not json");
            File.WriteAllText(file.DecisionsPath, "");

            Assert.Empty(file.LoadRecords().Records);
            Assert.True(file.LoadDecisions(out bool setAside).IsEmpty);
            Assert.True(setAside);
            // The empty decisions file is moved aside under an .unreadable- name. The unreadable
            // records file gives no records but is not set aside, since only one such file exists.
            Assert.False(File.Exists(file.DecisionsPath));
            Assert.Single(Directory.GetFiles(_dir, "*.unreadable-*"));
        }

        [Fact]
        public void MissingFilesGiveNothing()
        {
            Assert.Empty(NewFile().LoadRecords().Records);
            Assert.True(NewFile().LoadDecisions(out bool setAside).IsEmpty);
            Assert.False(setAside);
        }

        [Fact]
        public void BookJoinsAddressBookSightingsAndDecisions()
        {
            var book = new ContactBook();
            book.ReplaceAddressBook("acct", new[]
            {
                new AddressBookEntry("E1", "acct", "Ann Lee", new[] { "ann@example.com", "ann.lee@example.org" }, "Example Ltd"),
            });
            // Ann's second address, seen under another name, joins her address-book entry: the
            // entry's name and source stay, and LastSeen comes from the sighting.
            book.Observe(new[]
            {
                new ContactObservation("ann.lee@example.org", "Annie", "acct", Now),
                new ContactObservation("bob@example.net", "Bob Roe", "acct", Now.AddDays(-1)),
            });
            book.SetDecisions(ContactDecisions.None.Hide(new[] { "bob@example.net" }));

            var people = book.Snapshot().People;
            var ann = people.Single(p => p.DisplayName == "Ann Lee");
            Assert.Equal(ContactSource.OutlookContacts, ann.Source);
            Assert.Equal("Example Ltd", ann.Organisation);
            Assert.Equal(Now, ann.LastSeen);
            Assert.Equal(2, ann.Addresses.Count);
            var bob = people.Single(p => p.DisplayName == "Bob Roe");
            Assert.Equal(ContactSource.FoundInMail, bob.Source);
            Assert.True(bob.IsHidden);
            Assert.False(new ContactFilter().Matches(bob));
            // Bob was only found in mail, so the In Contacts filter drops him even when hidden
            // people are shown; the default filter drops him because he is hidden.
            Assert.False(new ContactFilter(source: ContactSourceFilter.InContacts, showHidden: true).Matches(bob));
        }
    }
}
