/*
 * Builds correspondent records from sent mail, one per recipient key. FromSentMessages turns each
 * recipient of each message into a one-message record and folds repeats with Combine. Combine
 * keeps the later key and date, sums counts, pools accounts and aliases, and prefers a display
 * name that is not itself an address.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Contacts;

/// <summary>
/// A correspondent: one canonical key and what the archive says about it. Accumulated from Sent
/// items — every address someone has actually been sent to — so the picker can offer people the
/// user has written to.
/// </summary>
public sealed class ContactRecord
{
    public ContactRecord(string key, string displayName, DateTime lastSeen, int messageCount, IEnumerable<string> accounts = null, IEnumerable<string> aliases = null)
    {
        Key = ContactKey.Normalize(key);
        DisplayName = AddressBookEntry.Clean(displayName);
        LastSeen = lastSeen;
        // A negative count is clamped to 0.
        MessageCount = Math.Max(0, messageCount);
        Accounts = (accounts ?? Enumerable.Empty<string>()).Where(a => a?.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Aliases are normalised, and the record's own key is excluded, so an alias never repeats
        // the primary key.
        Aliases = (aliases ?? Enumerable.Empty<string>()).Select(ContactKey.Normalize)
            .Where(a => a != null && !string.Equals(a, Key, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).ToList();
    }

    public string Key { get; }
    public IReadOnlyList<string> Aliases { get; }
    public string DisplayName { get; }
    public DateTime LastSeen { get; }
    public int MessageCount { get; }
    public IReadOnlyList<string> Accounts { get; }

    public static ContactRecord Combine(ContactRecord a, ContactRecord b)
    {
        if (a == null) return b;
        if (b == null) return a;
        // On equal LastSeen, b is treated as the newer record.
        var newer = b.LastSeen >= a.LastSeen ? b : a;
        var older = ReferenceEquals(newer, a) ? b : a;
        static bool LooksLikeAName(string name) => name != null && ContactKey.Normalize(name) == null;
        // A display name that ContactKey.Normalize accepts as a key is treated as an address. If
        // the newer name is an address and the older is a real name, the older name is kept. If
        // both are addresses, the newer one is kept.
        var name = LooksLikeAName(newer.DisplayName) ? newer.DisplayName
            : LooksLikeAName(older.DisplayName) ? older.DisplayName
            : newer.DisplayName ?? older.DisplayName;
        return new ContactRecord(newer.Key, name, newer.LastSeen, a.MessageCount + b.MessageCount,
            a.Accounts.Concat(b.Accounts), a.Aliases.Concat(b.Aliases));
    }

    public static IReadOnlyList<ContactRecord> FromSentMessages(IEnumerable<SentMessage> messages, string accountEntryId)
    {
        var byKey = new Dictionary<string, ContactRecord>(StringComparer.Ordinal);
        foreach (var message in messages ?? Enumerable.Empty<SentMessage>())
        {
            // seen resets for each message. A recipient listed twice in one message counts once,
            // so three messages to them give MessageCount 3.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var recipient in message?.Recipients ?? Array.Empty<ContactRef>())
            {
                // Recipients without a key cannot be identified and are skipped.
                if (recipient?.Key == null || !seen.Add(recipient.Key)) continue;
                var record = new ContactRecord(recipient.Key, recipient.DisplayName, message.SentOn, 1, new[] { accountEntryId },
                    recipient.AlsoKnownAs != null ? new[] { recipient.AlsoKnownAs } : null);
                // Repeat recipients fold into one record. LastSeen ends up as their latest SentOn,
                // and counts add up.
                byKey[recipient.Key] = byKey.TryGetValue(recipient.Key, out var prior)
                    ? Combine(prior, record) : record;
            }
        }
        return byKey.Values.ToList();
    }
}
