using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MyPA.Tasks;

/// <summary>
/// Builds and allocates occurrence-scoped timed task block identities.
/// </summary>
public static class TaskBlockIdentity
{
    /// <summary>
    /// The name of the property that carries a timed task block's identity.
    /// </summary>
    public const string PropertyName = "MyPA-BlockId";

    /// <summary>
    /// Returns an opaque identity for the occurrence-th occurrence of one
    /// unordered task combination, or null when it cannot be formed.
    /// </summary>
    public static string For(IEnumerable<string> taskIds, int occurrence)
    {
        if (occurrence < 0)
            return null;
        // A null, empty or all-blank id list gives a null key, and ForKey turns that into a null
        // identity.
        return ForKey(BuildKey(taskIds), occurrence);
    }

    /// <summary>Opaque identity for an already built combination key.</summary>
    internal static string ForKey(string combinationKey, int occurrence)
    {
        if (combinationKey == null || occurrence < 0)
            return null;
        // The invariant culture keeps the occurrence digits the same on every machine, so an
        // identity does not change with the user's locale.
        return Hash(combinationKey + "#" + occurrence.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The unordered membership key behind <see cref="For"/>: sorted,
    /// de-duplicated, normalised task ids, prefixed with the count so a
    /// smaller set is never a prefix of a larger one. Null or an empty set has
    /// no key.
    /// </summary>
    public static string CombinationKey(IEnumerable<string> taskIds) => BuildKey(taskIds);

    private static string BuildKey(IEnumerable<string> taskIds)
    {
        if (taskIds == null)
            return null;

        var ids = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var id in taskIds)
        {
            // Ids are trimmed and upper-cased, so " ab" and "AB" count as one task and the key
            // does not depend on order or case.
            if (!string.IsNullOrWhiteSpace(id))
                ids.Add(id.Trim().ToUpperInvariant());
        }
        if (ids.Count == 0)
            return null;

        // The count keeps one set from being a prefix of a larger one.
        return ids.Count.ToString(CultureInfo.InvariantCulture) + "|" + string.Join("+", ids);
    }

    /// <summary>
    /// The key of one fixed appointment cost: the distinct appointment titles
    /// and the date. Null when the titles are empty.
    /// </summary>
    public static string FixedCostKey(IEnumerable<string> titles, DateTime date)
    {
        var distinct = new SortedSet<string>(StringComparer.Ordinal);
        // A null title list is treated as empty and gives a null key.
        foreach (var title in titles ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(title))
                distinct.Add(title.Trim());
        }
        if (distinct.Count == 0)
            return null;
        // The date is written in a fixed invariant form, and titles are joined by a control
        // character that titles are unlikely to contain.
        return "FIXED|" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|"
            + string.Join("\x1F", distinct);
    }

    private static string Hash(string key)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        var value = new StringBuilder(24);
        // Only the first 12 of the 32 hash bytes are kept, giving 24 hex characters.
        for (var index = 0; index < 12; index++)
            value.Append(bytes[index].ToString("x2", CultureInfo.InvariantCulture));
        return value.ToString();
    }
}

/// <summary>
/// Allocates block identities in a planning pass.
/// <see cref="Next"/> hands out identities for one unordered task membership
/// in the order they are asked for.
/// </summary>
public sealed class TaskBlockIdAllocator
{
    /// <summary>
    /// Counts per combination key for this allocator only; a new allocator starts every membership
    /// again at occurrence 0.
    /// </summary>
    private readonly Dictionary<string, int> _seen = new(StringComparer.Ordinal);

    /// <summary>
    /// The next occurrence identity for this task membership, or null when the
    /// block has no identity.
    /// </summary>
    public string Next(IEnumerable<string> taskIds)
    {
        var key = TaskBlockIdentity.CombinationKey(taskIds);
        if (key == null)
            return null;

        // An unseen key leaves occurrence at 0, so the first block of a membership gets occurrence
        // 0, the next 1, and so on.
        _seen.TryGetValue(key, out var occurrence);
        _seen[key] = occurrence + 1;
        return TaskBlockIdentity.ForKey(key, occurrence);
    }
}
