/*
 * Declares, inside the agenda window's partial class, the private enum that tells the two kinds of
 * inline card edit apart. The using aliases bind names such as Brushes, Button, Point, Cursor and
 * MessageBox to their WPF types, because System.Windows.Forms is imported too and defines the same
 * names. Removing an alias makes that name ambiguous wherever this partial class uses it.
 */
using System.Media;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Agenda;
using MyPA.Licensing;
using MyPA.Planning;
using MyPA.Tasks;
using MyPA.Timesheet;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using GlyphTypeface = System.Windows.Media.GlyphTypeface;
using KeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using DragStartedEventArgs = System.Windows.Controls.Primitives.DragStartedEventArgs;
using DragDeltaEventArgs = System.Windows.Controls.Primitives.DragDeltaEventArgs;
using DragCompletedEventArgs = System.Windows.Controls.Primitives.DragCompletedEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfControl = System.Windows.Controls.Control;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class AgendaWindow : MyPA.ModernWindow, MyPA.Tasks.ITaskMenuHost, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        #region Local types

        /// <summary>
        /// Which card field is being edited inline.
        /// </summary>
        enum CardEditKind
        {
            /// <summary>
            /// With no explicit values, Title is 0 and Duration is 1, so an unset CardEditKind
            /// field or default(CardEditKind) reads as Title.
            /// </summary>
            Title,
            /// <summary>
            /// Inserting a member before Duration would shift Duration's underlying value away from
            /// 1.
            /// </summary>
            Duration
        }
        #endregion
    }
}
