/*
 * Chooses the people a card shows by consulting a book snapshot. Select takes declared addresses
 * first: each is looked up with Find, and a miss becomes a bare To reference. It then takes the
 * item's own people, resolved through Resolve. A shared seen set drops anyone already taken, the
 * mailbox owner, and an organizer whose name appears in the title. The first max people are shown,
 * and More counts the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Contacts;

/// <summary>
/// The people a card shows, once the book has been consulted. The book holds the one name every
/// part of the card should agree on.
/// </summary>
public static class CardPeople
{
    public const int MaxShown = 3;

    public sealed class CardPerson
    {
        internal CardPerson(Contact person, ContactRef reference, string identity)
        {
            Person = person;
            Reference = reference;
            Identity = identity;
        }

        public Contact Person { get; }
        public ContactRef Reference { get; }
        public string Identity { get; }

        /// <summary>
        /// The book's contact wins over the raw reference, so the chip shows the book's agreed name
        /// and key.
        /// </summary>
        public string Key => Person?.Key ?? Reference?.Key;
        public string DisplayName => Person?.DisplayName ?? Reference?.DisplayName;
    }

    public sealed class Result
    {
        public static readonly Result None = new(Array.Empty<CardPerson>(), 0);

        public Result(IReadOnlyList<CardPerson> shown, int more)
        {
            Shown = shown;
            More = more;
        }

        public IReadOnlyList<CardPerson> Shown { get; }
        public int More { get; }
    }

    /// <summary>
    /// A null snapshot yields Result.None. Null declared or itemPeople sequences count as empty.
    /// </summary>
    public static Result Select(
        ContactBookSnapshot snapshot,
        IEnumerable<ContactRef> itemPeople,
        IEnumerable<string> declared,
        string title,
        int max = MaxShown)
    {
        if (snapshot == null) return Result.None;
        var people = new List<CardPerson>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Consider(Contact person, ContactRef reference)
        {
            if (person is { IsSelf: true }) return;
            // Identity falls back in order: the contact's key, then the reference's key, then
            // "name:" plus the normalised display name. A person with none of these is skipped.
            var identity = person?.Key ?? reference?.Key
                ?? (reference?.DisplayName is null ? null : "name:" + ContactBook.NormalizeName(reference.DisplayName));
            if (identity == null || !seen.Add(identity)) return;
            people.Add(new CardPerson(person, reference, identity));
        }

        // Declared values are considered before the item's people. They therefore come first in
        // the card and claim an identity before any later duplicate of it.
        foreach (var value in declared ?? Enumerable.Empty<string>())
        {
            var hit = snapshot.Find(value);
            if (hit != null) Consider(hit, null);
            else Consider(null, ContactRef.Create(value, null, ContactRole.To));
        }
        foreach (var reference in itemPeople ?? Enumerable.Empty<ContactRef>())
        {
            if (reference == null) continue;
            var person = snapshot.Resolve(reference);
            // The organizer's identity is added to seen without adding a person. Any later
            // reference to the same person is then also dropped.
            if (reference.Role == ContactRole.Organizer && NamedInTitle(title, person?.DisplayName, reference.DisplayName))
            {
                // the title already names them; showing them as well gets them into the card twice.
                seen.Add(person?.Key ?? reference.Key ?? "name:" + ContactBook.NormalizeName(reference.DisplayName ?? string.Empty));
                continue;
            }
            Consider(person, reference);
        }

        if (people.Count == 0) return Result.None;
        // With 5 distinct people and max 3, Shown holds the first 3 and More is 2. With 2 people,
        // Shown holds both and More is 0.
        var shown = Math.Min(max, people.Count);
        return new Result(people.Take(shown).ToList(), people.Count - shown);
    }

    private static bool NamedInTitle(string title, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(title)) return false;
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            // This is a case-insensitive substring test under the current culture. For example,
            // the title "Budget with Ann" matches the name "Ann".
            if (title.IndexOf(name.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0) return true;
        }
        return false;
    }
}
