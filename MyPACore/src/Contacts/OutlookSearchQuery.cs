using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MyPA.Planning;

namespace MyPA.Contacts
{
	/// <summary>
	/// The Outlook search string for one person and a narrowing.
	///
	/// Every SMTP address the person is given under is searched at once; the
	/// display name is the fallback, for a person with no SMTP address at all.
	/// </summary>
	public static class OutlookSearchQuery
	{
		public static string For(IEnumerable<string> addresses, string displayName, MailSearchOptions options, CultureInfo culture = null)
		{
			options = options ?? MailSearchOptions.None;
			culture = culture ?? CultureInfo.CurrentCulture;

			var who = new List<string>();
			foreach (var address in addresses ?? Enumerable.Empty<string>())
			{
				// X.500 and other non-SMTP keys are skipped; duplicates are dropped ignoring case.
				if (string.IsNullOrWhiteSpace(address) || !ContactKey.IsSmtp(address))
					continue;
				var word = address;
				if (!who.Any(x => string.Equals(x, word, StringComparison.OrdinalIgnoreCase)))
					who.Add(word);
			}
			// The display name is searched only when no SMTP address survived.
			if (who.Count == 0 && !string.IsNullOrWhiteSpace(displayName))
				who.Add(displayName.Trim());

			var keywords = options.Direction == MailDirection.Received ? new[] { "from" }
				: options.Direction == MailDirection.Sent ? new[] { "to", "cc" }
				: new[] { "from", "to", "cc" };

			var parts = new List<string>();
			// Two addresses with no direction give six clauses joined by OR inside one pair of
			// parentheses.
			var clauses = who.SelectMany(w => keywords.Select(k => k + ":" + Quoted(w))).ToList();
			if (clauses.Count == 1)
				parts.Add(clauses[0]);
			else if (clauses.Count > 1)
				parts.Add("(" + string.Join(" OR ", clauses) + ")");

			// Each typed word is its own term, searched in the subject unless
			// the body was asked for.
			foreach (var word in (options.Text ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
				parts.Add(options.InBody ? Quoted(word) : "subject:" + Quoted(word));

			if (options.AttachmentsOnly)
				parts.Add("hasattachments:yes");

			if (options.Since.HasValue)
				parts.Add("received:>=" + options.Since.Value.ToString("d", culture));
			if (options.Until.HasValue)
				parts.Add("received:<" + options.Until.Value.ToString("d", culture));

			return string.Join(" ", parts);
		}

		private static string Quoted(string value)
		{
			// Embedded double quotes are removed rather than escaped, so a quoted value can never
			// be broken open.
			value = (value ?? string.Empty).Replace("\"", string.Empty);
			return value.IndexOfAny(new[] { ' ', ':', '(', ')' }) < 0 ? value : "\"" + value + "\"";
		}
	}
}
