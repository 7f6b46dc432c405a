/*
 * Records one sighting of a correspondent. The address and alias are normalised to canonical keys
 * and the display name is cleaned. The account ID and time are kept as given.
 */
using System;

namespace MyPA.Contacts;

/// <summary>One observation of a correspondent, enough to remember them.</summary>
public sealed class ContactObservation
{
    public ContactObservation(string address, string displayName, string accountEntryId, DateTime? seenAt = null, string alsoKnownAs = null)
    {
        Key = ContactKey.Normalize(address);
        DisplayName = AddressBookEntry.Clean(displayName);
        AccountEntryId = accountEntryId;
        SeenAt = seenAt;
        AlsoKnownAs = ContactKey.Normalize(alsoKnownAs);
    }

    public string Key { get; }
    public string DisplayName { get; }
    public string AccountEntryId { get; }
    public DateTime? SeenAt { get; }
    public string AlsoKnownAs { get; }
}
