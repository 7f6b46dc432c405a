using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MyPA.Contacts
{
    /// <summary>
    /// Guesses a display name and company from an email address, for the contacts that arrive
    /// with no name behind them.
    /// </summary>
    public static class ContactNameGuess
    {
        /// <summary>
        /// Words that appear before the @ but are roles rather than names. Without this every
        /// mail from "info@", "sales@" or "noreply@" is saved as a person called Info who
        /// manages Sales.
        /// </summary>
        private static readonly HashSet<string> NotNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "info", "sales", "support", "admin", "office", "hello", "contact", "enquiries",
            "accounts", "billing", "noreply", "no", "reply", "donotreply", "mail", "team",
            "help", "service"
        };

        /// <summary>
        /// Domains that are mail hosts rather than employers. "gmail.com" is not a company
        /// anyone works at.
        /// </summary>
        internal static readonly HashSet<string> MailHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "gmail", "googlemail", "hotmail", "outlook", "live", "msn", "yahoo", "ymail", "aol",
            "icloud", "me", "mac", "protonmail", "proton", "pm", "gmx", "mail", "email",
            "fastmail", "zoho", "yandex", "btinternet", "sky", "virginmedia", "talktalk",
            "comcast", "verizon"
        };

        /// <summary>
        /// The name the local part of the address reads as: "first.last" becomes
        /// "First Last". Separators are any mix of . _ - and a space.
        ///
        /// Null when nothing in the part reads as a name - all digits, or all role words.
        /// </summary>
        public static string NameFrom(string address)
        {
            var local = LocalPart(address);
            if (local == null) return null;

            // Splitting on any mix of separators with empty entries removed means "a..b" or "a._b"
            // gives two words, not blanks; single letters, digit-only words and role words then
            // drop out, so "j.smith" gives "Smith" and "info.2024" gives null.
            var words = local
                .Split(new[] { '.', '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Trim)
                .Where(w => w.Length > 1 && w.Any(char.IsLetter) && !NotNames.Contains(w))
                .Select(Capitalise)
                .ToList();

            // Null rather than an empty string when every word was filtered, so callers can tell
            // "no name" from a name.
            return words.Count == 0 ? null : string.Join(" ", words);
        }

        /// <summary>
        /// The company the domain reads as: "some-firm.com" becomes "Some Firm".
        ///
        /// Null for a mail host, because "gmail.com" is not at GMail.
        /// </summary>
        public static string CompanyFrom(string address)
        {
            var domain = ContactKey.DomainOf(address);
            if (string.IsNullOrEmpty(domain)) return null;

            // Only the first label is read, so "mail.firm.com" is judged by "mail" and returns
            // null, and "firm.co.uk" gives "Firm".
            var label = domain.Split('.').FirstOrDefault();
            if (string.IsNullOrEmpty(label) || MailHosts.Contains(label)) return null;

            // Digit-only pieces are dropped, so "123-firm.com" gives "Firm"; an all-digit label
            // like "123.com" gives null.
            var words = label
                .Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Any(char.IsLetter))
                .Select(Capitalise)
                .ToList();

            return words.Count == 0 ? null : string.Join(" ", words);
        }

        /// <summary>
        /// True when a display name is really an address - and so there is no name there at all.
        /// </summary>
        public static bool LooksLikeAnAddress(string displayName)
        {
            // X500-style display names count as addresses too, since they carry no readable name
            // either.
            return !string.IsNullOrWhiteSpace(displayName)
                && (displayName.IndexOf('@') >= 0 || ContactKey.IsX500(displayName));
        }

        private static string LocalPart(string address)
        {
            if (string.IsNullOrWhiteSpace(address) || !ContactKey.IsSmtp(address)) return null;
            var at = address.IndexOf('@');
            // An address starting with @ has an empty local part and yields no name.
            if (at <= 0) return null;

            var part = address.Substring(0, at);

            //"name+tag@x.com" is name
            var plus = part.IndexOf('+');
            return plus > 0 ? part.Substring(0, plus) : part;
        }

        private static string Trim(string word)
        {
            // Quote characters are stripped after whitespace, so a quoted local part like "'ann'"
            // still reads as Ann.
            return word.Trim().Trim('\'', '"');
        }

        /// <summary>
        /// First letter up, the rest lower - unless a later letter is already upper case,
        /// in which case the word is kept as written.
        /// </summary>
        private static string Capitalise(string word)
        {
            if (word.Length == 0) return word;
            // "McDonald" or "deVries" is returned untouched instead of being flattened to
            // "Mcdonald".
            if (word.Skip(1).Any(char.IsUpper)) return word; //mixed case is already a decision

            // Casing follows the current culture, so results can differ by machine locale, for
            // instance with the Turkish dotted i.
            return char.ToUpper(word[0], CultureInfo.CurrentCulture) + word.Substring(1).ToLower(CultureInfo.CurrentCulture);
        }
    }
}
