/*
 * Presents one mail folder as a picker row, deriving pin visibility, note text and note color from
 * the folder's kind and total.
 */
using System.Windows;
using System.Windows.Media;

namespace MyPA.Mail.View
{
    /// <summary>Un renglón del diálogo de carpetas (destino de mover / cambiar de carpeta).</summary>
    internal sealed class MailFolderPickRow
    {
        static readonly Brush SweepBrush = Make(42, 78, 143);
        static readonly Brush CountBrush = Make(136, 136, 136);

        public MailFolderPickRow(MailFolderInfo folder, bool isPinned, bool forMove = false)
        {
            Folder = folder;
            IsPinned = isPinned;
            ForMove = forMove;
        }

        public bool ForMove { get; }
        public MailFolderInfo Folder { get; }
        public bool IsPinned { get; }
        /// <summary>
        /// The pin mark shows only for Other-kind folders outside move mode; Hidden rather than
        /// Collapsed keeps the row's layout space.
        /// </summary>
        public Visibility PinVisibility
            => (!ForMove && Folder.Kind == MailFolderKind.Other) ? Visibility.Visible : Visibility.Hidden;
        /// <summary>
        /// Sweep targets get a fixed label; others show the total grouped per current culture, e.g.
        /// 12345 as 12,345 in en-US.
        /// </summary>
        public string Note => Folder.Kind == MailFolderKind.SweepTarget
            ? "Smart Sweep" : Folder.Total.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        public Brush NoteBrush => Folder.Kind == MailFolderKind.SweepTarget ? SweepBrush : CountBrush;

        static Brush Make(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the shared static brushes read-only and usable across threads.
            brush.Freeze();
            return brush;
        }
    }
}
