using System;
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
using MyPA.Timesheet;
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
        #region Replan and day rollover

        /// <summary>
        /// Holds the window and the event arguments together, so both can be used later on the
        /// window's behalf.
        /// </summary>
        private sealed class ReplanEventCapture
        {
            public AgendaWindow window;

            public ReplanLifecycleEventArgs e;
        }

        /// <summary>
        /// Marks a replan as running when it starts visibly, then refreshes
        /// the replan activity display.
        /// </summary>
        private sealed class ReplanStartingUpdate
        {
            public ReplanLifecycleEventArgs e;

            public AgendaWindow window;

            /// <summary>
            /// Only a replan starting with Visibility Announced marks work as in progress; for any other
            /// visibility, or a null e, it stays as it was. The activity display is refreshed in
            /// every case.
            /// </summary>
            internal void Apply()
            {
                if (e?.Visibility == ReplanVisibility.Announced)
                {
                    window.SetReplanInProgress(true);
                }

                window.UpdateReplanActivity();
            }
        }

        /// <summary>
        /// Moves the window on to a new day: today-dependent displays are
        /// refreshed, and views still showing the old day follow to today.
        /// </summary>
        private sealed class DayRollover
        {
            public AgendaWindow window;

            public DateTime today;

            /// <summary>
            /// The old date is read before _lastObservedDate is overwritten, because it is needed
            /// to tell which views still show the old day.
            /// </summary>
            internal void Apply()
            {
                DateTime previous = window._lastObservedDate;
                window._lastObservedDate = today;
                window._viewModel?.RefreshTodayDependentDisplay();
                window._viewModel?.Board?.RefreshForNewDay();
                TimesheetViewModel timesheet = window._viewModel?.Timesheet;
                // The timesheet follows to today only if it was showing the previous day. A date
                // the user picked stays where it is.
                if (timesheet != null && timesheet.SelectedDate.Date == previous)
                {
                    timesheet.SelectedDate = today;
                }

                // The agenda follows only if it was on the old day. The refresh is started without
                // being awaited, and its outcome is passed to UiThread.Observe.
                if (window._viewModel?.SelectedDate.Date == previous)
                {
                    UiThread.Observe(window.RefreshAgenda(today, null, false, true, AgendaRefreshScope.Everything), "following the date rollover");
                }
            }
        }

        #endregion
    }
}
