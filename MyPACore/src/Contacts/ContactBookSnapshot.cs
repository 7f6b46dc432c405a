using System;
using System.Collections.Generic;

namespace MyPA.Contacts;

/// <summary>
/// One resolved view of the book: contacts and people merged by identity, aliases folded into a single
/// person, hidden and merged entries respected. Built once and read many times, so suggesting,
/// resolving and confident matching agree without each re-deriving the answer.
/// </summary>
public sealed class ContactBookSnapshot
{
    /// <summary>
    /// Name lookups ignore case while key lookups are ordinal, matching how the built snapshot is
    /// expected to index.
    /// </summary>
    public static readonly ContactBookSnapshot Empty = new(0, Array.Empty<Contact>(), new Dictionary<string, Contact>(StringComparer.Ordinal), new Dictionary<string, Contact>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    private readonly IReadOnlyDictionary<string, Contact> _byKey;
    private readonly IReadOnlyDictionary<string, Contact> _byUniqueName;
    private readonly ISet<string> _ambiguousNames;

    internal ContactBookSnapshot(long version, IReadOnlyList<Contact> people, IReadOnlyDictionary<string, Contact> byKey, IReadOnlyDictionary<string, Contact> byUniqueName, ISet<string> ambiguousNames)
    {
        Version = version;
        People = people;
        _byKey = byKey;
        _byUniqueName = byUniqueName;
        _ambiguousNames = ambiguousNames;
    }

    public long Version { get; }

    /// <summary>Every person, each an identity. Suggestion surfaces filter and rank this.</summary>
    public IReadOnlyList<Contact> People { get; }

    /// <summary>Resolve a stored address to the person it identifies, when there is one.</summary>
    public Contact Find(string key)
    {
        var canonical = ContactKey.Normalize(key);
        // Keys are normalised before lookup, so a raw stored address resolves.
        return canonical != null && _byKey.TryGetValue(canonical, out var person) ? person : null;
    }

    public Contact FindByName(string displayName)
    {
        var name = ContactBook.NormalizeName(displayName);
        // A name shared by two people is not an identity. Returning an arbitrary one of them would
        // put the wrong person on a chip.
        return name != null && !_ambiguousNames.Contains(name) && _byUniqueName.TryGetValue(name, out var person) ? person : null;
    }

    public Contact Resolve(ContactRef reference)
    {
        if (reference == null) return null;
        // When a reference has a key, only the key is used; a miss does not fall back to the name.
        if (reference.Key != null) return Find(reference.Key);
        return FindByName(reference.DisplayName);
    }
}
