using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Contacts;

/// <summary>
/// One person, seen by the user: everything about them in one place, whether they currently live in the
/// user's address book or only ever appear in the archive. This is what the picker, the categories and
/// the briefing all show — a contact is never only one or the other.
/// </summary>
public sealed class Contact
{
    internal Contact(
        string key,
        string displayName,
        IReadOnlyList<string> addresses,
        ContactSource source,
        string outlookEntryId,
        DateTime? lastSeen,
        int messageCount,
        bool isHidden,
        string mergeGroupId,
        IReadOnlyCollection<string> accounts,
        string organisation,
        string category,
        bool isSelf = false,
        string outlookAccountEntryId = null,
        IReadOnlyList<ContactPhone> phones = null)
    {
        // A null phone list becomes empty. The other collections are stored as given, without
        // copying.
        Phones = phones ?? Array.Empty<ContactPhone>();
        IsSelf = isSelf;
        OutlookAccountEntryId = outlookAccountEntryId;
        Key = key;
        DisplayName = displayName;
        Addresses = addresses;
        Source = source;
        OutlookEntryId = outlookEntryId;
        LastSeen = lastSeen;
        MessageCount = messageCount;
        IsHidden = isHidden;
        MergeGroupId = mergeGroupId;
        Accounts = accounts;
        Organisation = organisation;
        Category = category;
    }

    public string Key { get; }
    public string DisplayName { get; }

    /// <summary>Every address this person has been heard under, canonical and otherwise.</summary>
    public IReadOnlyList<string> Addresses { get; }
    public ContactSource Source { get; }
    public string OutlookEntryId { get; }

    /// <summary>The address-book account the Outlook entry belongs to — what a photo is fetched
    /// against. Carried rather than re-derived, because one person can have an entry in several.</summary>
    public string OutlookAccountEntryId { get; }
    public DateTime? LastSeen { get; }
    public int MessageCount { get; }
    public bool IsHidden { get; }
    public string MergeGroupId { get; }
    public IReadOnlyCollection<string> Accounts { get; }
    public string Organisation { get; }
    public string Category { get; }

    /// <summary>True for the mailbox owner. Carried so the surfaces that explain the record can say
    /// what kind of entry it is without re-querying Outlook.</summary>
    public bool IsSelf { get; }

    /// <summary>The person's phone numbers, when their entry has any. Empty otherwise.</summary>
    public IReadOnlyList<ContactPhone> Phones { get; }

    /// <summary>The first SMTP address, or else the first address of any kind.</summary>
    public string PrimaryAddress =>
        Addresses.FirstOrDefault(ContactKey.IsSmtp) ?? Addresses.FirstOrDefault();

    /// <summary>
    /// Used for debugging and logging; it shows the name with the key in angle brackets.
    /// </summary>
    public override string ToString() => $"{DisplayName} <{Key}>";
}

/// <summary>
/// A manual merge of entries that do not share a canonical key. Reversible: splitting
/// simply discards the group, and the constituent entries resume their own identities.
/// </summary>
public sealed class ContactMergeGroup
{
    /// <summary>
    /// An Id is required, since Split finds groups by it. Keys are normalised and deduplicated.
    /// </summary>
    public ContactMergeGroup(string id, IEnumerable<string> keys, string displayName = null)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Keys = (keys ?? Enumerable.Empty<string>()).Select(ContactKey.Normalize).Where(k => k != null)
            .Distinct(StringComparer.Ordinal).ToList();
        DisplayName = AddressBookEntry.Clean(displayName);
    }

    public string Id { get; }
    public IReadOnlyList<string> Keys { get; }
    public string DisplayName { get; }
}
