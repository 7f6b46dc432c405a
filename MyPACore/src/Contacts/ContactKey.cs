using System;
using System.Linq;

namespace MyPA.Contacts
{
	/// <summary>
	/// One address, one key. A record is keyed by an email address and by
	/// nothing else — never by a display name.
	/// </summary>
	public static class ContactKey
	{
		/// <summary>
		/// Compared case-insensitively when normalising but ordinally in IsX500, which relies on
		/// keys already being lower-cased.
		/// </summary>
		private const string X500Prefix = "/o=";

		private static readonly char[] Quotes = { '\'', '"', '‘', '’', '“', '”' };

		/// <summary>
		/// The key for an address, or null when there is no usable address
		/// (a display name with nothing behind it, a blank line).
		///
		/// SMTP addresses and Exchange X.500 distinguished names are both
		/// returned lower-cased.
		/// </summary>
		public static string Normalize(string address)
		{
			if (string.IsNullOrWhiteSpace(address))
				return null;
			string candidate = address.Trim();

			// "Name <address>" is common enough that throwing it away would lose
			// the address of most manually typed recipients.
			int open = candidate.LastIndexOf('<');
			int close = candidate.LastIndexOf('>');
			if (open >= 0 && close > open)
				candidate = candidate.Substring(open + 1, close - open - 1);

			// Trim wrapping quotes and protocol prefixes repeatedly — enough to get
			// past stacked noise, but bounded to four rounds.
			for (int round = 0; round < 4; round++)
			{
				string before = candidate;
				candidate = candidate.Trim().Trim(Quotes).Trim();
				candidate = StripPrefix(candidate, "mailto:");
				candidate = StripPrefix(candidate, "smtp:");
				candidate = StripPrefix(candidate, "ex:");
				if (string.Equals(candidate, before, StringComparison.Ordinal))
					break;
			}
			if (candidate.Length == 0)
				return null;

			if (candidate.StartsWith(X500Prefix, StringComparison.OrdinalIgnoreCase))
				return candidate.ToLowerInvariant();

			int at = candidate.IndexOf('@');
			// Exactly one '@', not first and not last: "@b", "a@" and "a@b@c" all give null.
			if (at <= 0 || at == candidate.Length - 1 || at != candidate.LastIndexOf('@'))
				return null;
			// An address with whitespace inside it is a display name someone
			// mistyped, not an address.
			if (candidate.Any(char.IsWhiteSpace))
				return null;
			return candidate.ToLowerInvariant();
		}

		/// <summary>
		/// The name to keep on a record for this key: wrapping quotes
		/// removed, nothing else. The capitalisation is the sender's and is
		/// left alone.
		/// </summary>
		public static string CleanName(string displayName)
		{
			if (string.IsNullOrWhiteSpace(displayName))
				return null;
			string name = displayName.Trim();
			string before;
			// Unlike Normalize this loop is unbounded, but each pass either shortens the name or
			// stops.
			do
			{
				before = name;
				name = name.Trim().Trim(Quotes).Trim();
			} while (!string.Equals(name, before, StringComparison.Ordinal));
			return name.Length == 0 ? null : name;
		}

		/// <summary>
		/// A name for a person, when there is one to show: the sender's own
		/// spelling, and null when there is no name at all.
		///
		/// A name that mixes upper- and lower-case letters is left exactly as
		/// written. A name whose letters are all upper-case or all lower-case
		/// is given an even capitalisation.
		/// </summary>
		public static string Present(string displayName)
		{
			string name = CleanName(displayName);
			if (name == null)
				return null;

			// A name with no letters at all, such as digits only, is returned unchanged.
			bool any = false, upper = false, lower = false;
			foreach (char c in name)
			{
				if (!char.IsLetter(c))
					continue;
				any = true;
				if (char.IsUpper(c)) upper = true;
				else if (char.IsLower(c)) lower = true;
				if (upper && lower)
					return name;
			}
			// "JOHN SMITH" and "john smith" both become "John Smith"; "McDonald" stays as typed.
			return any ? Even(name) : name;
		}

		/// <summary>
		/// Upper-cases the first letter of each word and lower-cases the rest.
		/// An apostrophe, a hyphen or whitespace starts a new word, so the
		/// parts of a composite such as <c>Smith-Jones</c> each get their
		/// capital; any other character does not.
		/// </summary>
		private static string Even(string text)
		{
			var characters = text.ToCharArray();
			bool startOfWord = true;
			for (int i = 0; i < characters.Length; i++)
			{
				char c = characters[i];
				if (char.IsLetter(c))
				{
					characters[i] = startOfWord ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c);
					startOfWord = false;
				}
				else
					startOfWord = c == '\'' || c == '-' || char.IsWhiteSpace(c);
			}
			return new string(characters);
		}

		/// <summary>
		/// True when the key is an Exchange X.500 distinguished name, which
		/// is an internal identity and not an address anyone will find on
		/// the web.
		/// </summary>
		public static bool IsX500(string key)
		{
			return key != null && key.StartsWith(X500Prefix, StringComparison.Ordinal);
		}

		public static bool IsSmtp(string key)
		{
			// Only checks for an '@' after the first character; Normalize is what enforces the
			// full address shape.
			return key != null && !IsX500(key) && key.IndexOf('@') > 0;
		}

		/// <summary>The domain part of an SMTP key, or null.</summary>
		public static string DomainOf(string key)
		{
			if (!IsSmtp(key))
				return null;
			int at = key.LastIndexOf('@');
			// Uses the last '@', so the domain is what follows it even if an unnormalised key
			// holds more than one.
			return at >= key.Length - 1 ? null : key.Substring(at + 1);
		}

		private static string StripPrefix(string text, string prefix)
		{
			return text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
				? text.Substring(prefix.Length).Trim()
				: text;
		}
	}
}
