using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Contacts;

/// <summary>A contact's phone number as Outlook stores it: usually one of three labelled fields.</summary>
public sealed class ContactPhone
{
    /// <summary>
    /// The number is only trimmed; inner spacing is kept for display.
    /// </summary>
    public ContactPhone(string label, string number)
    {
        Label = label;
        Number = number?.Trim();
    }

    /// <summary>The field it came from ("Business", "Mobile", …).</summary>
    public string Label { get; }

    /// <summary>The number exactly as a person wrote it — spaces and brackets included, because that
    /// is what they will recognise. <see cref="Digits"/> is for dialling.</summary>
    public string Number { get; }

    /// <summary>Digits only, for dialling. No other character survives.</summary>
    public string Digits => new((Number ?? string.Empty).Where(char.IsDigit).ToArray());
}

/// <summary>
/// One address-book entry as read from Outlook: the entry's ID, the account's entry ID, the display
/// name, company, categories, phone numbers, and every email property parsed to a canonical key.
/// </summary>
public sealed class AddressBookEntry
{
    public AddressBookEntry(
        string entryId,
        string accountEntryId,
        string displayName,
        IEnumerable<string> addresses,
        string companyName = null,
        string categories = null,
        IEnumerable<ContactPhone> phones = null)
    {
        // Phones with a null or empty number are dropped; a number made only of spaces is trimmed
        // to empty and dropped too.
        Phones = (phones ?? Enumerable.Empty<ContactPhone>()).Where(p => p is { Number: { Length: > 0 } }).ToList();
        EntryId = entryId;
        AccountEntryId = accountEntryId;
        DisplayName = Clean(displayName);
        CompanyName = Clean(companyName);
        Categories = Clean(categories);
        // Addresses that do not normalise are dropped, and duplicates that normalise the same way
        // collapse to one key, keeping first-seen order.
        Keys = (addresses ?? Enumerable.Empty<string>())
            .Select(ContactKey.Normalize)
            .Where(k => k != null)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    public string EntryId { get; }
    public string AccountEntryId { get; }
    public string DisplayName { get; }
    public string CompanyName { get; }
    public string Categories { get; }
    public IReadOnlyList<string> Keys { get; }
    public IReadOnlyList<ContactPhone> Phones { get; }

    internal static string Clean(string value) => ContactKey.CleanName(value);
}
