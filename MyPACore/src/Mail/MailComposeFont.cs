using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MyPA.Mail
{
    /// <summary>
    /// The font Outlook's own settings say new mail opens in, falling back to Aptos at
    /// 11 points in black when those settings cannot be read.
    /// </summary>
    public sealed class MailComposeFont
    {
        /// <summary>The plain fallback when Outlook's settings cannot be read at all.</summary>
        public static readonly MailComposeFont Fallback = new MailComposeFont("Aptos", 11, "#000000");

        private static MailComposeFont _current;

        public MailComposeFont(string family, double sizePoints, string color)
        {
            // Fallback is null while its own initializer runs, so the literal "Aptos" covers that
            // first construction.
            Family = string.IsNullOrWhiteSpace(family) ? (Fallback?.Family ?? "Aptos") : family.Trim();
            // Sizes outside the open range 0–100 points become 11, including the zero FromSetting
            // passes when no size is found.
            SizePoints = sizePoints > 0 && sizePoints < 100 ? sizePoints : 11;
            Color = string.IsNullOrWhiteSpace(color) ? "#000000" : color.Trim();
        }

        public string Family { get; }
        public double SizePoints { get; }
        public string Color { get; }

        /// <summary>
        /// A CSS font stack: the family, quoted, followed by common fallbacks.
        /// </summary>
        public string FamilyList
        {
            get
            {
                // Quotes are stripped so a family name cannot close the quoted CSS string early.
                var safe = Family.Replace("'", string.Empty);
                return "'" + safe + "',Calibri,Arial,sans-serif";
            }
        }

        /// <summary>The size in points, as CSS.</summary>
        public string SizeText => SizePoints.ToString("0.##", CultureInfo.InvariantCulture) + "pt";

        /// <summary>The declaration applied to the whole compose body.</summary>
        public string Css
        {
            get
            {
                return "font-family:" + FamilyList + ";font-size:" + SizeText + ";color:" + Color;
            }
        }

        /// <summary>
        /// Read once and cached; Forget clears the cache so the next access reads Outlook's
        /// settings again.
        /// </summary>
        public static MailComposeFont Current => _current ?? (_current = ReadFromOutlook() ?? Fallback);

        public static void Forget()
        {
            _current = null;
        }

        private static MailComposeFont ReadFromOutlook()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                           @"Software\Microsoft\Office\16.0\Common\MailSettings"))
                {
                    // A missing key, a value of another type, or an empty value all mean Outlook's
                    // settings are not used.
                    if (!(key?.GetValue("ComposeFontComplex") is byte[] bytes) || bytes.Length == 0)
                        return null;

                    var text = Decode(bytes);
                    return FromSetting(text);
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read Outlook's default font for new mail: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Outlook's value is either UTF-16 or text in the system ANSI code page; zeros
        /// in the second and fourth bytes mark UTF-16.
        /// </summary>
        internal static string Decode(byte[] bytes)
        {
            // A value of three bytes or fewer is always decoded as ANSI.
            bool utf16 = bytes.Length > 3 && bytes[1] == 0 && bytes[3] == 0;
            return (utf16 ? Encoding.Unicode : Encoding.Default).GetString(bytes);
        }

        /// <summary>
        /// The family, size in points and colour from the CSS declarations in Outlook's
        /// setting; null when none of them is there.
        /// </summary>
        public static MailComposeFont FromSetting(string style)
        {
            if (string.IsNullOrWhiteSpace(style))
                return null;

            var anchor = Regex.Match(style, "font-family\\s*:\\s*([^;}\\r\\n]+)", RegexOptions.IgnoreCase);
            // A size is taken only with a pt unit, so "12px" is ignored and leaves the size at the
            // default 11.
            var size = Regex.Match(style, "(?:mso-ansi-font-size|font-size)\\s*:\\s*([0-9.]+)\\s*pt",
                                   RegexOptions.IgnoreCase);

            // A property that merely ends in "color", such as background-color, must not
            // count as the declaration itself.
            var colour = Regex.Match(style, "(?<![-\\w])color\\s*:\\s*([^;}\\s]+)", RegexOptions.IgnoreCase);

            // A style with any one of the three declarations still yields a font, with defaults
            // for the others.
            if (!anchor.Success && !size.Success && !colour.Success)
                return null;

            string family = null;
            if (anchor.Success)
            {
                // The first name in the list, without its quotes.
                family = anchor.Groups[1].Value.Split(',')[0].Trim().Trim('"', '\'')
                               .Replace("&quot;", string.Empty).Trim();
            }

            double points = 0;
            if (size.Success)
                double.TryParse(size.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out points);

            // An unparsable size leaves points at zero, which the constructor turns into 11.
            return new MailComposeFont(family, points, CssColor(colour.Success ? colour.Groups[1].Value : null));
        }

        /// <summary>A CSS colour that cannot break the stylesheet: a hex value, a colour
        /// name, or black.</summary>
        private static string CssColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "#000000";

            var cleaned = value.Trim().Trim('"', '\'');

            // windowtext and auto stand for black.
            if (cleaned.Equals("windowtext", StringComparison.OrdinalIgnoreCase)
                || cleaned.Equals("auto", StringComparison.OrdinalIgnoreCase))
                return "#000000";

            // Only six-digit hex passes; "#FFF" and rgb(...) forms fall back to black.
            if (Regex.IsMatch(cleaned, "^#[0-9A-Fa-f]{6}$"))
                return cleaned.ToUpperInvariant();

            if (System.Text.RegularExpressions.Regex.IsMatch(cleaned, "^[A-Za-z]+$"))
                return cleaned.ToLowerInvariant();

            return "#000000";
        }
    }
}
