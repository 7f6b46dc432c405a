using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Contacts;

/// <summary>
/// Everything a person has decided about the book. Reversible everywhere: an entry stays untouched
/// in Outlook, hiding is undone by unhiding, merging is undone by splitting, and a category is
/// corrected by saying so again.
/// </summary>
public sealed class ContactDecisions
{
    public ContactDecisions(
        IEnumerable<string> hiddenKeys,
        IEnumerable<ContactMergeGroup> merges,
        IEnumerable<KeyValuePair<string, string>> categories)
    {
        // Hidden keys are normalised on the way in, so lookups must use normalised keys.
        HiddenKeys = new HashSet<string>((hiddenKeys ?? Enumerable.Empty<string>()).Select(ContactKey.Normalize).Where(k => k != null), StringComparer.Ordinal);
        // A group with fewer than two keys merges nothing and is discarded, including one that
        // shrank through normalisation.
        Merges = (merges ?? Enumerable.Empty<ContactMergeGroup>()).Where(g => g != null && g.Keys.Count > 1).ToList();
        var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in categories ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            var key = ContactKey.Normalize(pair.Key);
            var category = AddressBookEntry.Clean(pair.Value);
            // Later pairs for the same key override earlier ones. A blank category is dropped
            // rather than stored.
            if (key != null && category != null) byKey[key] = category;
        }
        Categories = byKey;
    }

    public IReadOnlyCollection<string> HiddenKeys { get; }
    public IReadOnlyList<ContactMergeGroup> Merges { get; }

    /// <summary>Canonical key → the category its person is filed under.</summary>
    public IReadOnlyDictionary<string, string> Categories { get; }
    public bool IsEmpty => HiddenKeys.Count == 0 && Merges.Count == 0 && Categories.Count == 0;
    public static readonly ContactDecisions None = new(null, null, null);

    /// <summary>
    /// Hide relies on the constructor to normalise and deduplicate the keys.
    /// </summary>
    public ContactDecisions Hide(IEnumerable<string> keys) =>
        new(HiddenKeys.Concat(keys ?? Enumerable.Empty<string>()), Merges, Categories);

    public ContactDecisions Unhide(IEnumerable<string> keys)
    {
        var drop = new HashSet<string>((keys ?? Enumerable.Empty<string>()).Select(ContactKey.Normalize).Where(k => k != null), StringComparer.Ordinal);
        return new ContactDecisions(HiddenKeys.Where(k => !drop.Contains(k)), Merges, Categories);
    }

    public ContactDecisions Merge(string groupId, IEnumerable<string> keys, string displayName = null)
    {
        var incoming = new HashSet<string>((keys ?? Enumerable.Empty<string>()).Select(ContactKey.Normalize).Where(k => k != null), StringComparer.Ordinal);
        // Absorb any group these overlap — a key belongs to one person.
        var absorbed = Merges.Where(g => g.Keys.Any(incoming.Contains)).ToList();
        foreach (var group in absorbed) incoming.UnionWith(group.Keys);
        // An explicit name wins; otherwise the first absorbed group's name is kept.
        var name = displayName ?? absorbed.Select(g => g.DisplayName).FirstOrDefault(n => n != null);
        return new ContactDecisions(HiddenKeys, Merges.Where(g => !absorbed.Contains(g))
            .Concat(new[] { new ContactMergeGroup(groupId, incoming, name) }), Categories);
    }

    public ContactDecisions Split(string groupId) =>
        new(HiddenKeys, Merges.Where(g => !string.Equals(g.Id, groupId, StringComparison.Ordinal)), Categories);

    /// <summary>File the named entries under <paramref name="category"/>. A blank category removes
    /// them from whichever category they were filed under.
    /// </summary>
    public ContactDecisions SetCategory(IEnumerable<string> keys, string category)
    {
        // Keys are normalised, so an address that arrives with padding or in a different spelling
        // still files under the same person.
        var normalised = Categories.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        foreach (var key in (keys ?? Enumerable.Empty<string>()).Select(ContactKey.Normalize).Where(k => k != null))
        {
            // A blank category removes the key's filing; any other value is stored trimmed.
            if (string.IsNullOrWhiteSpace(category)) normalised.Remove(key);
            else normalised[key] = category.Trim();
        }
        return new ContactDecisions(HiddenKeys, Merges, normalised);
    }
}
