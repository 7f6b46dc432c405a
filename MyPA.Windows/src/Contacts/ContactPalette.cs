using System.Windows.Media;

namespace MyPA.Contacts
{
    /// <summary>
    /// The avatar's twelve colours.
    /// </summary>
    internal static class ContactPalette
    {
        /// <summary>
        /// Twelve fixed colours; ContactAvatar.ColourIndex maps a key into this range, so adding or
        /// removing one changes the colour of everyone already shown.
        /// </summary>
        private static readonly SolidColorBrush[] Brushes = Build(
            Color.FromRgb(59, 110, 165),
            Color.FromRgb(46, 125, 107),
            Color.FromRgb(106, 76, 147),
            Color.FromRgb(140, 90, 60),
            Color.FromRgb(47, 111, 143),
            Color.FromRgb(122, 62, 107),
            Color.FromRgb(78, 110, 46),
            Color.FromRgb(91, 95, 151),
            Color.FromRgb(154, 79, 79),
            Color.FromRgb(62, 124, 140),
            Color.FromRgb(107, 91, 58),
            Color.FromRgb(85, 85, 117));

        /// <summary>The grey a record we could not resolve goes down to. Never a colour that says something.</summary>
        public static readonly SolidColorBrush Unresolved = Freeze(Color.FromRgb(176, 182, 190));

        /// <summary>The initials, drawn in white on every colour.</summary>
        public static readonly SolidColorBrush Initials = Freeze(Colors.White);

        /// <summary>
        /// The same colour every time a person is on screen. <paramref name="key"/> is whatever
        /// identifies them.
        /// </summary>
        public static SolidColorBrush For(string key)
        {
            // A null or empty key has nothing to hash, so it gets the grey rather than index
            // zero's colour.
            return string.IsNullOrEmpty(key)
                ? Unresolved
                : Brushes[ContactAvatar.ColourIndex(key, Brushes.Length)];
        }

        private static SolidColorBrush[] Build(params Color[] colours)
        {
            SolidColorBrush[] brushes = new SolidColorBrush[colours.Length];

            for (int i = 0; i < colours.Length; i++)
            {
                brushes[i] = Freeze(colours[i]);
            }

            return brushes;
        }

        /// <summary>
        /// Frozen so the one shared brush can be read from any thread and bound in many cells
        /// without copies.
        /// </summary>
        private static SolidColorBrush Freeze(Color colour)
        {
            SolidColorBrush brush = new SolidColorBrush(colour);
            brush.Freeze();
            return brush;
        }
    }
}
