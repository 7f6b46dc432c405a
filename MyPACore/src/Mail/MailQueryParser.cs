using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MyPA.Mail
{
    /// <summary>
    /// The parser behind the mailbox search box.
    ///
    /// <para>
    /// Tokens are <c>field:value</c>, one after another. The box's own text is still the search
    /// string, and every token that is not recognised stays in it as free words. Recognised
    /// tokens leave the text.
    /// </para>
    /// </summary>
    public static class MailQueryParser
    {
        /// <summary>A whole query from the box's text; what no token claims becomes its words.</summary>
        public static MailQuery Parse(string text)
        {
            var query = new MailQuery();
            query.Words = Absorb(text, query, false);
            return query;
        }

        /// <summary>
        /// Fills <paramref name="query"/> from every token in <paramref name="text"/> and returns
        /// the text that is left – free words only, single spaces.
        /// </summary>
        public static string Absorb(string text, MailQuery query, bool finishedOnly)
        {
            // A null query keeps the text whole, so nothing is lost when there is nothing to fill.
            if (string.IsNullOrEmpty(text) || query == null) return text ?? string.Empty;

            var left = new StringBuilder();
            var i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i])) { left.Append(text[i]); i++; continue; }

                var start = i;
                var raw = ReadToken(text, ref i);
                // A token that runs to the end of the text may still be being typed, so
                // finishedOnly leaves it as words until a space follows it.
                var complete = i < text.Length; // the text went on past it – it cannot still be typed

                // A recognised token is dropped from the text along with nothing else; the
                // whitespace around it stays and Squash collapses it.
                if (!(finishedOnly && !complete) && Apply(raw, query)) continue;

                left.Append(text, start, i - start); // unrecognised: the words stay, spaces and all
            }

            return Squash(left.ToString(), finishedOnly);
        }

        /// <summary>Writes a query back as the search box's text.</summary>
        public static string Format(MailQuery query)
        {
            if (query == null) return string.Empty;

            var tokens = new List<string>();
            if (query.HasPerson)
            {
                var word = query.PersonRole == MailPersonRole.From ? "from"
                    : query.PersonRole == MailPersonRole.To ? "to" : "with";
                // Only one person is written back: the name if set, otherwise the first address,
                // so further addresses do not survive a round trip.
                tokens.Add(word + ":" + Quote(!string.IsNullOrWhiteSpace(query.PersonName)
                    ? query.PersonName : query.PersonAddresses[0]));
            }

            if (query.HasAttachment) tokens.Add("has:attachment");
            if (query.Unread) tokens.Add("is:unread");
            if (query.OnBoard) tokens.Add("is:task");
            if (!string.IsNullOrWhiteSpace(query.Category)) tokens.Add("category:" + Quote(query.Category));
            if (!string.IsNullOrWhiteSpace(query.Folder)) tokens.Add("in:" + Quote(query.Folder));
            if (query.When != MailWhen.Any) tokens.Add("when:" + WhenWord(query.When));
            if (query.After != null) tokens.Add("after:" + query.After.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (query.Before != null) tokens.Add("before:" + query.Before.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            // Free words go last, after every token, so re-parsing the text gives the same fields.
            if (!string.IsNullOrWhiteSpace(query.Words)) tokens.Add(query.Words.Trim());

            return string.Join(" ", tokens);
        }

        public static string WhenWord(MailWhen when) => when switch
        {
            MailWhen.Today => "today",
            MailWhen.ThisWeek => "week",
            MailWhen.ThisMonth => "month",
            MailWhen.ThisYear => "year",
            _ => "any",
        };

        /// <summary>
        /// One token's worth of text: everything up to a space that is not inside quotes. The
        /// quotes stay in the token.
        /// </summary>
        static string ReadToken(string text, ref int i)
        {
            var sb = new StringBuilder();
            var quoted = false;
            // An unclosed quote runs the token to the end of the text, spaces and all.
            while (i < text.Length && (quoted || !char.IsWhiteSpace(text[i])))
            {
                if (text[i] == '"') quoted = !quoted;
                sb.Append(text[i]);
                i++;
            }
            return sb.ToString();
        }

        static bool Apply(string token, MailQuery query)
        {
            var colon = token.IndexOf(':');
            // Rejects tokens with no field name (":x") or nothing after the colon ("from:"), which
            // stay as words.
            if (colon <= 0 || colon == token.Length - 1) return false;

            var field = token.Substring(0, colon).ToLowerInvariant();
            // Strips only the surrounding quotes, so "from:\"Ann Lee\"" yields Ann Lee; a quote
            // inside the value stays.
            var value = token.Substring(colon + 1).Trim(new[] { '"' }).Trim();
            if (value.Length == 0) return false;

            switch (field)
            {
                case "from": SetPerson(query, value, MailPersonRole.From); return true;
                case "to": SetPerson(query, value, MailPersonRole.To); return true;
                case "with": SetPerson(query, value, MailPersonRole.With); return true;

                case "has":
                    // Any value beginning attach counts, so has:attach and has:attachments both
                    // work.
                    if (!value.StartsWith("attach", StringComparison.OrdinalIgnoreCase)) return false;
                    query.HasAttachment = true;
                    return true;

                case "is":
                    if (value.Equals("unread", StringComparison.OrdinalIgnoreCase)) query.Unread = true;
                    else if (value.Equals("task", StringComparison.OrdinalIgnoreCase)) query.OnBoard = true;
                    else return false;
                    return true;

                // Category and folder take any value, so these tokens are never left as words once
                // they have a value.
                case "category":
                    query.Category = value;
                    return true;

                case "in":
                    query.Folder = value;
                    return true;

                case "when":
                    var when = ParseWhen(value);
                    if (when == null) return false;
                    query.When = when.Value;
                    return true;

                case "before":
                case "after":
                    if (!TryDate(value, out var day)) return false;
                    // A later token of the same field overwrites the earlier one; the same holds
                    // for every field here.
                    if (field == "before") query.Before = day; else query.After = day;
                    return true;
            }

            return false;
        }

        static void SetPerson(MailQuery query, string value, MailPersonRole role)
        {
            query.PersonRole = role;
            // An @ past the first character makes the value an address; the name is cleared so a
            // person is never both.
            if (value.IndexOf('@') > 0) { query.PersonName = null; query.PersonAddresses = new[] { value }; return; }
            query.PersonName = value;
            query.PersonAddresses = Array.Empty<string>();
        }

        static MailWhen? ParseWhen(string value) => value.ToLowerInvariant() switch
        {
            "today" => MailWhen.Today,
            "week" or "thisweek" => MailWhen.ThisWeek,
            "month" or "thismonth" => MailWhen.ThisMonth,
            "year" or "thisyear" => MailWhen.ThisYear,
            "any" => MailWhen.Any,
            _ => null,
        };

        static bool TryDate(string value, out DateTime day)
        {
            // The invariant ISO form is tried first so the dates Format writes always read back,
            // whatever the current culture.
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                return true;
            // Falls back to the user's culture, so 03/04 reads by local day and month order.
            return DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out day);
        }

        static string Quote(string value) => value.IndexOfAny(new[] { ' ', '\t' }) < 0 ? value : "\"" + value + "\"";

        /// <summary>
        /// Collapses the runs of spaces that absorbed tokens leave behind, keeping either the
        /// single trailing space the box wants while it is still being typed into or no space at
        /// all once a finished search has lost its last token.
        /// </summary>
        static string Squash(string text, bool keepTrailingSpace)
        {
            var squeezed = string.Join(" ", text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            // A trailing space is kept only when the input ended with one and words remain, so the
            // caret stays after a finished token.
            return keepTrailingSpace && squeezed.Length > 0 && text.Length > 0 && char.IsWhiteSpace(text[text.Length - 1])
                ? squeezed + " " : squeezed;
        }
    }
}
