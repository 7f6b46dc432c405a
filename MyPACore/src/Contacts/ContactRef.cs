using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Contacts
{
	/// <summary>
	/// One occurrence of a person on a message: a key (or nothing, when no
	/// address was available), the name exactly as it was written there on
	/// that occasion, and the part the message gave them.
	///
	/// DisplayName is deliberately per-occurrence.
	/// </summary>
	public sealed class ContactRef
	{
		public ContactRef(string key, string displayName, ContactRole role, string alsoKnownAs = null)
		{
			Key = key;
			DisplayName = ContactKey.CleanName(displayName);
			Role = role;
			// Kept only when it adds something the key does not say.
			AlsoKnownAs = string.Equals(alsoKnownAs, key, StringComparison.Ordinal) ? null : alsoKnownAs;
		}

		/// <summary>Null when no address could be recovered at all.</summary>
		public string Key { get; }

		/// <summary>
		/// What else the message called this person, when that spelling is not
		/// already the key (Exchange mail carrying an X.500 distinguished name
		/// for an internal person). Provenance, not a second identity.
		/// </summary>
		public string AlsoKnownAs { get; }

		public string DisplayName { get; }
		public ContactRole Role { get; }
		public bool IsResolved => Key != null;

		public static ContactRef Create(string address, string displayName, ContactRole role)
		{
			var key = ContactKey.Normalize(address);
			// A display-list part is often a bare address with no name, so the name itself is
			// tried as an address.
			if (key == null)
				key = ContactKey.Normalize(displayName);
			// A reference with a name but no address is still kept, unresolved.
			if (key == null && string.IsNullOrWhiteSpace(displayName))
				return null;
			return new ContactRef(key, displayName, role);
		}

		/// <summary>
		/// Splits an Outlook display list ("Name; Other Name" or
		/// "Name &lt;a@b&gt;; ...") into per-person references. Outlook's own
		/// separator is a semicolon, and a display name can itself contain a
		/// comma, so a comma is not one.
		/// </summary>
		public static IReadOnlyList<ContactRef> FromDisplayList(string displayList, ContactRole role)
		{
			if (string.IsNullOrWhiteSpace(displayList))
				return Array.Empty<ContactRef>();
			var result = new List<ContactRef>();
			foreach (var part in displayList.Split(';'))
			{
				var reference = Create(null, part, role);
				if (reference != null)
					result.Add(reference);
			}
			return result;
		}

		public override string ToString()
		{
			return $"{Role}: {DisplayName ?? "?"} <{Key ?? "unresolved"}>";
		}

		/// <summary>
		/// Whether two lists of references say the same thing: the same keys,
		/// with the same display names, in the same order, in the same roles.
		/// </summary>
		public static bool SameAs(IReadOnlyList<ContactRef> a, IReadOnlyList<ContactRef> b)
		{
			a = a ?? Array.Empty<ContactRef>();
			b = b ?? Array.Empty<ContactRef>();
			// Null lists compare as empty, so null and an empty list are the same.
			if (a.Count != b.Count)
				return false;
			for (int i = 0; i < a.Count; i++)
			{
				if (a[i].Role != b[i].Role)
					return false;
				if (!string.Equals(a[i].Key, b[i].Key, StringComparison.Ordinal))
					return false;
				// An address that would not parse is identified by its display
				// text instead; two unresolved people must not collide because
				// their keys are both null.
				if (!string.Equals(a[i].DisplayName, b[i].DisplayName, StringComparison.Ordinal))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Keeps whichever of the two lists is better resolved, so a list with
		/// no addresses in it does not overwrite one that has them. On a tie
		/// the incoming list wins.
		/// </summary>
		public static IReadOnlyList<ContactRef> PreferResolved(IReadOnlyList<ContactRef> existing, IReadOnlyList<ContactRef> incoming)
		{
			if (existing == null || existing.Count == 0)
				return incoming ?? Array.Empty<ContactRef>();
			if (incoming == null || incoming.Count == 0)
				return existing;
			// ">=" makes the incoming list win ties, including when neither list has any keys.
			return ResolvedCount(incoming) >= ResolvedCount(existing) ? incoming : existing;
		}

		private static int ResolvedCount(IReadOnlyList<ContactRef> refs)
		{
			int n = 0;
			foreach (var r in refs)
			{
				if (r?.Key != null)
					n++;
			}
			return n;
		}
	}

	/// <summary>
	/// Reading a message's sender and recipients for the people on it.
	/// Extracted so the rule (the sender only on received mail, then the
	/// direct recipients, then the copies) is testable in isolation.
	/// </summary>
	public static class MessagePeople
	{
		/// <summary>Recipients per message. Past this a distribution list adds nothing.</summary>
		public const int MaxRecipients = 50;

		public static IReadOnlyList<ContactRef> FromHeaders(bool isSent, string senderName, IEnumerable<string> senderAddresses, string displayTo, string displayCc)
		{
			var people = new List<ContactRef>();
			if (!isSent)
			{
				// The first sender address that normalises is used; later ones are ignored.
				var from = ContactRef.Create(senderAddresses?.Select(ContactKey.Normalize).FirstOrDefault(k => k != null), senderName, ContactRole.From);
				if (from != null)
					people.Add(from);
			}
			// The To and Cc lists are read for sent and received mail alike.
			people.AddRange(ContactRef.FromDisplayList(displayTo, ContactRole.To));
			// Order is sender, then To, then Cc, and Cap keeps the first fifty of that order, so
			// copies are cut first.
			people.AddRange(ContactRef.FromDisplayList(displayCc, ContactRole.Cc));
			return Cap(people);
		}

		/// <summary>One recipient from the Recipients collection.</summary>
		public static ContactRef FromRecipient(string name, string address, string smtpAddress, ContactRole role)
		{
			var key = ContactKey.Normalize(smtpAddress);
			var alias = ContactKey.Normalize(address);
			if (key != null)
				return new ContactRef(key, name, role, alias);
			// Falls back to the Exchange address, and then to the name, when there is no usable
			// SMTP address.
			return ContactRef.Create(address, name, role);
		}

		public static IReadOnlyList<ContactRef> Cap(List<ContactRef> people)
		{
			return people.Count <= MaxRecipients ? people : people.Take(MaxRecipients).ToList();
		}
	}

	/// <summary>
	/// The people on a message, in the form the contact store keeps and
	/// edits — semicolon-separated normalised keys.
	///
	/// One place to parse that and to write it, so readers and writers
	/// cannot drift apart in how they read it.
	/// </summary>
	public static class ContactList
	{
		public static IReadOnlyList<string> Parse(string stored)
		{
			if (string.IsNullOrWhiteSpace(stored))
				return Array.Empty<string>();
			// Order of first appearance is kept; entries that do not normalise are silently
			// dropped.
			return stored.Split(';')
				.Select(ContactKey.Normalize)
				.Where(k => k != null)
				.Distinct(StringComparer.Ordinal)
				.ToList();
		}

		public static string Format(IEnumerable<string> keys)
		{
			return string.Join(";", Normalise(keys));
		}

		/// <summary>
		/// Normalises a list of keys: each through <see cref="ContactKey.Normalize"/>,
		/// empties dropped, duplicates collapsed. The form a list is stored in and
		/// compared as, so a form cannot differ from what is stored.
		/// </summary>
		public static IReadOnlyList<string> Normalise(IEnumerable<string> keys)
		{
			return (keys ?? Enumerable.Empty<string>())
				.Select(ContactKey.Normalize)
				.Where(k => k != null)
				.Distinct(StringComparer.Ordinal)
				.ToList();
		}
	}

	/// <summary>
	/// A person's addresses, name and company as unpacked from one typed
	/// line.
	///
	/// Empty values are not errors; they mean "not stated".
	/// </summary>
	public sealed class QuickContactInfo
	{
		public List<string> Addresses { get; } = new List<string>();
		public string Name { get; set; }
		public string Company { get; set; }
	}

	/// <summary>
	/// Unpacks a line that may contain a person's name, up to three
	/// addresses and a company into its parts. The addresses are cut out of
	/// the line; a company is read from a trailing "(Company)", or else from
	/// a trailing "at", "from" or "@" followed by a name; what is left is the
	/// name.
	/// </summary>
	public static class QuickContactParser
	{
		private static readonly System.Text.RegularExpressions.Regex AddressPattern =
			new System.Text.RegularExpressions.Regex(@"[^\s<>""',;()]+@[^\s<>""',;()]+\.[^\s<>""',;()]+", System.Text.RegularExpressions.RegexOptions.Compiled);
		private static readonly System.Text.RegularExpressions.Regex TrailingParenCompany =
			new System.Text.RegularExpressions.Regex(@"\(([^()]+)\)\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);
		private static readonly System.Text.RegularExpressions.Regex TrailingAtCompany =
			new System.Text.RegularExpressions.Regex(@"\s+(?:at|from|@)\s+([^@]+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

		public static QuickContactInfo Parse(string text)
		{
			var info = new QuickContactInfo();
			if (string.IsNullOrWhiteSpace(text))
				return info;

			var remainder = text;

			// Matches come from the original text, but every occurrence of the match is removed
			// from the remainder.
			foreach (System.Text.RegularExpressions.Match m in AddressPattern.Matches(text))
			{
				var address = ContactKey.Normalize(m.Value);
				// Only the first three distinct addresses are kept, yet all of them are cut from
				// the line.
				if (address != null && info.Addresses.Count < 3 && !info.Addresses.Contains(address))
					info.Addresses.Add(address);
				remainder = remainder.Replace(m.Value, " ");
			}

			// Strip surrounding angle brackets left behind by "Name <addr>" style renders.
			remainder = remainder.Replace("<", " ").Replace(">", " ");

			// Try "Name (Company)" first (no "at"), then a plain " at Company" with no parens.
			var parenMatch = TrailingParenCompany.Match(remainder);
			if (parenMatch.Success)
			{
				info.Company = Clean(parenMatch.Groups[1].Value);
				// "Ann Lee (Acme Ltd)" gives company "Acme Ltd" and leaves "Ann Lee " as the name.
				remainder = remainder.Substring(0, parenMatch.Index);
			}
			else
			{
				var atMatch = TrailingAtCompany.Match(remainder.TrimEnd());
				if (atMatch.Success)
				{
					info.Company = Clean(atMatch.Groups[1].Value);
					// The index is into the trimmed text, so the substring is taken from the same
					// trimmed string.
					remainder = remainder.TrimEnd().Substring(0, atMatch.Index);
				}
			}

			// Separators left at either end by removed addresses, such as a trailing comma, are
			// trimmed off the name.
			info.Name = Clean(remainder.Trim().Trim(',', ';', '-'));

			return info;
		}

		private static string Clean(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return null;
			// Collapse internal whitespace runs (e.g. left over from an address that was cut out of the middle).
			return string.Join(" ", value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
		}
	}

}
