using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MyPA
{
    internal sealed class PickerCell
    {
        public string Text;
        public object Value;
        public bool IsLabel;
        public bool Selected;
        public bool Ringed;     // marks "today"
        /// <summary>
        /// Only shown dimmed; a muted cell still holds its Value.
        /// </summary>
        public bool Muted;      // neighbouring-month days, and past days in an Upcoming list
        public bool Shaded;     // weekend days
        /// <summary>
        /// Not set anywhere in DateField.
        /// </summary>
        public bool Framed;
        public bool Cursor;     // the keyboard position
        public bool Dot;
        public string Tooltip;
    }
}
