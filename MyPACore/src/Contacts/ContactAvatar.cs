using System;
using System.Linq;

namespace MyPA.Contacts;

/// <summary>
/// What the contact fetches on the record: initials and a stable colour. The colour is derived from
/// the key alone, so the same person keeps the same colour in the briefing, the drafting card and
/// the Contacts view without anything storing an assignment.
/// </summary>
public static class ContactAvatar
{
    public static string Initials(string displayName, string key)
    {
        var name = ContactBook.NormalizeName(displayName);
        // An address is not a name to take initials from. Either the mailbox owner said who they
        // are, or the initial comes from the key below.
        if (name != null && ContactKey.Normalize(name) == null)
        {
            // "Last, First" is the directory's own form; "SMITH, JOHN" initials to JS once it is
            // reordered and SJ when it is not.
            var comma = name.IndexOf(',');
            // A comma at the very start or end is left alone; only "Last, First" with both parts
            // present is reordered.
            if (comma > 0 && comma < name.Length - 1)
                name = name.Substring(comma + 1).Trim() + " " + name.Substring(0, comma).Trim();
            var words = name.Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            var letters = words.Length > 0 ? FirstLetter(words[0]) : string.Empty;
            // Only the first and last words are used, so "Mary Ann Smith" gives MS.
            if (words.Length > 1) letters += FirstLetter(words[words.Length - 1]);
            if (letters.Length > 0) return letters.ToUpperInvariant();
        }
        // The key is preferred over the name for the fallback letter.
        var raw = !string.IsNullOrEmpty(key) ? key : name ?? displayName ?? string.Empty;
        if (ContactKey.IsX500(raw))
        {
            // For an X500 key the letter comes after the last "cn="; with no "cn=" the result is
            // "?".
            var cn = raw.LastIndexOf("cn=", StringComparison.Ordinal);
            raw = cn >= 0 ? raw.Substring(cn + 3) : string.Empty;
        }
        else
        {
            var at = raw.IndexOf('@');
            // The local part before '@' is used; a leading '@' leaves the whole string as it is.
            if (at > 0) raw = raw.Substring(0, at);
        }
        var letter = FirstLetter(raw);
        return letter.Length == 0 ? "?" : letter.ToUpperInvariant();
    }

    /// <summary>An index into the UI's palette. Stable across machines and runs (no hash seed).</summary>
    public static int ColourIndex(string key, int paletteSize)
    {
        // A palette size of zero would make the modulo fail, so it is rejected up front.
        if (paletteSize <= 0) throw new ArgumentOutOfRangeException(nameof(paletteSize));
        // An empty or null key always gets colour 0.
        if (string.IsNullOrEmpty(key)) return 0;
        unchecked
        {
            // This is 32-bit FNV-1a. The wrapping multiply needs unchecked, and the result does
            // not depend on a per-process hash seed.
            uint hash = 2166136261;
            foreach (var c in key) { hash ^= c; hash *= 16777619; }
            return (int)(hash % (uint)paletteSize);
        }
    }

    // A quoted display name normally opens with a letter, but nothing requires it: "4th Floor
    // Reception", a phone number, punctuation. The avatar falls back to "?" when no
    // character is alphanumeric at all.
    private static string FirstLetter(string word)
    {
        var value = word ?? string.Empty;
        for (var i = 0; i < value.Length; i++)
            if (char.IsLetterOrDigit(value[i])) return value[i].ToString();
        return string.Empty;
    }
}
