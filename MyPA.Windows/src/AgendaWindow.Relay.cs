/*
 * Orders and labels groups of sweep suggestions. GroupRank gives a group's position from the
 * action order, and GroupLabel describes the destination together with the group's item count.
 * Both take a grouping keyed by SweepAction, so they fit LINQ ordering and projection over grouped
 * suggestions.
 */
using System;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Agenda;
using MyPA.Planning;
using MyPA.Tasks;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfControl = System.Windows.Controls.Control;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class AgendaWindow
    {
        #region Sweep grouping

        /// <summary>
        /// Orders sweep suggestion groups by the given action order and
        /// labels each group with its destination and count.
        /// </summary>
        private sealed class SweepGrouping
        {
            /// <summary>
            /// Must be non-null, since Array.IndexOf throws on a null array.
            /// </summary>
            public SweepAction[] order;

            public SweepDestinations destinations;

            internal int GroupRank(IGrouping<SweepAction, SweepSuggestionViewModel> g)
            {
                // Example: with two actions in order, the second one listed ranks 1, while an
                // action not listed ranks int.MaxValue and sorts after every listed one.
                int index = Array.IndexOf(order, g.Key);
                if (index < 0)
                {
                    return int.MaxValue;
                }

                return index;
            }

            internal string GroupLabel(IGrouping<SweepAction, SweepSuggestionViewModel> g)
            {
                // The group's items are counted again on each call.
                return DescribeDestination(g.Key, g.Count(), destinations);
            }
        }

        #endregion
    }
}
