using System.Windows.Media;

namespace MyPA.Agenda
{
    /// <summary>
    /// The shared colour + SegoeIcons mapping for <see cref="WorkLocation"/> — one
    /// source so every consumer agrees, and so adding a new location's chrome is
    /// one place, not a parallel switch in each consumer.
    /// </summary>
    internal static class WorkLocationPalette
    {
        // SegoeIcons codepoints.
        private const string HomeGlyph = "\uE80F";
        private const string OfficeGlyph = "\uE821";
        private const string TravellingGlyph = "\uE804";

        private const string NotWorkingGlyph = "\uE711";

        // Shown when no location is set.
        private const string UnsetGlyph = "\uE897";

        /// <summary>
        /// Null and any value not listed share the unset glyph and brush.
        /// </summary>
        public static string GlyphFor(WorkLocation? location)
        {
            return location switch
            {
                WorkLocation.Home => HomeGlyph,
                WorkLocation.Office => OfficeGlyph,
                WorkLocation.Travelling => TravellingGlyph,
                WorkLocation.NotWorking => NotWorkingGlyph,
                _ => UnsetGlyph,
            };
        }

        public static Brush BrushFor(WorkLocation? location)
        {
            return location switch
            {
                WorkLocation.Home => HomeBrush,
                WorkLocation.Office => OfficeBrush,
                WorkLocation.Travelling => TravellingBrush,
                WorkLocation.NotWorking => NotWorkingBrush,
                _ => UnsetBrush,
            };
        }

        /// <summary>Human-readable name for one location.</summary>
        public static string NameFor(WorkLocation location) => location switch
        {
            WorkLocation.Home => "Home",
            WorkLocation.Office => "Office",
            WorkLocation.Travelling => "Travelling",
            WorkLocation.NotWorking => "Not working",
            _ => string.Empty,
        };

        /// <summary>
        /// Frozen brushes cannot change and can be shared across threads and every consumer.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Declared after Frozen, but these are static fields, so they are set before any member
        /// reads them.
        /// </summary>
        private static readonly Brush HomeBrush = Frozen(0x2E, 0x7D, 0x32);
        private static readonly Brush OfficeBrush = Frozen(0x15, 0x65, 0xC0);
        private static readonly Brush TravellingBrush = Frozen(0xEF, 0x6C, 0x00);
        private static readonly Brush NotWorkingBrush = Frozen(0x9E, 0x9E, 0x9E);
        private static readonly Brush UnsetBrush = Frozen(0x75, 0x75, 0x75);
    }
}
