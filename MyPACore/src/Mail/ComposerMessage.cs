using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MyPA.Mail
{
    /// <summary>
    /// A message the compose page sent to the add-in, parsed out of its JSON. A type the add-in does
    /// not know is simply one it was never taught, not an error — so <see cref="Parse"/> keeps it.
    /// </summary>
    public sealed class ComposerMessage
    {
        /// <summary>What the page did.</summary>
        public string Type { get; private set; }

        /// <summary>The body as HTML, for a <c>change</c>.</summary>
        public string Html { get; private set; }

        /// <summary>Whether the body holds nothing but what the <c>placeholder</c> put there.</summary>
        public bool Empty { get; private set; }

        /// <summary>The text the page sent along with the message.</summary>
        public string Text { get; private set; }

        /// <summary>A link somebody asked for, and where it points — an image's own address for a picture.</summary>
        public string Href { get; private set; }

        /// <summary>Which key or button the message is about.</summary>
        public string Key { get; private set; }

        public bool Bold { get; private set; }
        public bool Italic { get; private set; }
        public bool Underline { get; private set; }
        public bool Link { get; private set; }
        public bool Bullets { get; private set; }
        public bool Numbers { get; private set; }
        public bool Table { get; private set; }
        public bool CanMerge { get; private set; }
        public bool CanSplit { get; private set; }

        /// <summary>Where the paragraph being typed in — <c>left</c>, <c>center</c>, <c>right</c> or <c>justify</c>.</summary>
        public string Align { get; private set; } = "left";

        /// <summary>The addresses of the pictures pasted into the body, in order.</summary>
        public IReadOnlyList<string> Urls { get; private set; } = System.Array.Empty<string>();

        /// <summary>Which request this message belongs to, so an answer is put back in the right place.</summary>
        public int Id { get; private set; }

        /// <summary>Reads the page's message, or gives <c>null</c> if there was none to read.</summary>
        public static ComposerMessage Parse(string json)
        {
            // Blank input, JSON that will not parse, or a message without a type all give null, so
            // callers have just one case to handle.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            JObject m;
            try
            {
                m = JObject.Parse(json);
            }
            catch (JsonException)
            {
                return null;
            }

            string type = (string)m["type"];
            if (string.IsNullOrEmpty(type))
            {
                return null;
            }

            return new ComposerMessage
            {
                Type = type,
                Html = (string)m["html"],
                Empty = (bool?)m["empty"] == true,
                Text = (string)m["text"],
                Href = (string)m["href"],
                Key = (string)m["key"],
                Bold = (bool?)m["bold"] == true,
                Italic = (bool?)m["italic"] == true,
                Underline = (bool?)m["underline"] == true,
                Link = (bool?)m["link"] == true,
                Bullets = (bool?)m["bullets"] == true,
                Numbers = (bool?)m["numbers"] == true,
                Table = (bool?)m["table"] == true,
                Align = (string)m["align"] ?? "left",
                CanMerge = (bool?)m["canMerge"] == true,
                CanSplit = (bool?)m["canSplit"] == true,
                Urls = (m["urls"] as JArray)?
                    .Select(u => (string)u)
                    .Where(u => !string.IsNullOrEmpty(u))
                    .ToList() as IReadOnlyList<string> ?? System.Array.Empty<string>(),
                Id = (int?)m["id"] ?? 0
            };
        }

        /// <summary>What the page is started with — the message in front of the reply's own body, and the note the reply carries when this is a forward.</summary>
        public static string Load(string html, string rest, string restNote, string placeholder, MailComposeFont font = null)
        {
            // A null body or rest is sent as an empty string, but a null note or placeholder is
            // sent as JSON null.
            JObject load = new JObject
            {
                ["type"] = "load",
                ["html"] = html ?? string.Empty,
                ["rest"] = rest ?? string.Empty,
                ["restNote"] = restNote,
                ["placeholder"] = placeholder,
                ["smartQuotes"] = MailComposeOptions.SmartQuotes
            };

            // The font the message is to be written in. Without it the page opens in the editor's own default.
            if (font != null)
            {
                load["font"] = new JObject { ["family"] = font.FamilyList, ["size"] = font.SizeText, ["color"] = font.Color };
            }

            // Written on one line, with no indentation, as a single message to the page.
            return load.ToString(Formatting.None);
        }

        /// <summary>The word under the caret, and where the caret is, out of a <c>caret</c> message — or <c>null</c> if there is no word just now.</summary>
        public static (string Word, string Key)? MenuWord(string scriptResult)
        {
            // The page's script gives back the text "null" when there is no word, so that text is
            // handled the same as no answer.
            if (string.IsNullOrWhiteSpace(scriptResult) || scriptResult.Trim() == "null")
            {
                return null;
            }

            try
            {
                JObject m = JObject.Parse(scriptResult);
                string word = (string)m["word"];
                int? from = (int?)m["from"];
                int? to = (int?)m["to"];
                // The key is "from:to", so 3 and 8 give "3:8"; an empty range, or one that runs
                // backwards, counts as no word.
                return !string.IsNullOrWhiteSpace(word) && from.HasValue && to.HasValue && to > from ? (word, from.Value + ":" + to.Value) : ((string, string)?)null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>What a message holding pasted pictures is given once those pictures have been read — the body puts itself back in order once it has them.</summary>
        public static string Pictures(int id, IReadOnlyDictionary<string, string> pictures)
        {
            JObject map = new JObject();
            // A null map still sends a message with an empty "pictures" object, so the page is
            // always answered for this id.
            foreach (KeyValuePair<string, string> pair in pictures ?? new Dictionary<string, string>())
            {
                map[pair.Key] = pair.Value;
            }

            return new JObject { ["type"] = "pictures", ["id"] = id, ["pictures"] = map }.ToString(Formatting.None);
        }

        /// <summary>A toolbar button pressed — <c>bold</c>, <c>italic</c>, <c>underline</c>, or <c>link</c> with the address to put on it.</summary>
        public static string Command(string name, string href = null, string text = null)
            => new JObject { ["type"] = "command", ["name"] = name, ["href"] = href, ["text"] = text }.ToString(Formatting.None);

        /// <summary>The rows an @ could be, in the order they were asked for.</summary>
        public static string MentionResults(string query, IEnumerable<(string Key, string Name, string Address)> people)
        {
            JArray rows = new JArray();
            // A null list sends an empty "people" array, so a query with no results is still
            // answered.
            foreach ((string Key, string Name, string Address) person in people ?? System.Linq.Enumerable.Empty<(string, string, string)>())
            {
                rows.Add(new JObject { ["key"] = person.Key, ["name"] = person.Name, ["address"] = person.Address });
            }

            return new JObject { ["type"] = "mentionResults", ["query"] = query ?? string.Empty, ["people"] = rows }.ToString(Formatting.None);
        }

        /// <summary>Asked after sending didn't happen, so the message is somewhere to be written again.</summary>
        public static string Focus() => new JObject { ["type"] = "focus" }.ToString(Formatting.None);
    }
}
