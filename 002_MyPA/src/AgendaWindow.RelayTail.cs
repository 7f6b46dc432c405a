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
using BalloonButton = MyPA.Tasks.BalloonButton;
using CalendarVisittypeKind = MyPA.CalendarVisittypeKind;
using CardStats = MyPA.Tasks.CardStats;
using ClientBackground = MyPA.Tasks.ClientBackground;
using ClientExplorerController = MyPA.Tasks.ClientExplorerController;
using ClientKeyExtractor = MyPA.Tasks.ClientKeyExtractor;
using ClientTimesheet = MyPA.ClientTimesheet;
using ClientTimesheetStore = MyPA.ClientTimesheetStore;
using ClientTimesheetSelection = MyPA.Tasks.ClientTimesheetSelection;
using ContactEmailFlow = MyPA.Tasks.ContactEmailFlow;
using ContactRoster = MyPA.Tasks.ContactRoster;
using DeferralMessageBuilder = MyPA.Tasks.DeferralMessageBuilder;
using DeferralMessageContext = MyPA.Tasks.DeferralMessageContext;
using DeferralMessagePreferences = MyPA.Tasks.DeferralMessagePreferences;
using DeferralTaskLine = MyPA.Tasks.DeferralTaskLine;
using DeferChoice = MyPA.Tasks.DeferChoice;
using DeferDestination = MyPA.Tasks.DeferDestination;
using DeleteChoice = MyPA.Tasks.DeleteChoice;
using DeleteDestination = MyPA.Tasks.DeleteDestination;
using DeleteHolderFetch = MyPA.Tasks.DeleteHolderFetch;
using DnaSectionKind = MyPA.Tasks.DnaSectionKind;
using DnaSectionLimits = MyPA.Tasks.DnaSectionLimits;
using DoDestination = MyPA.Tasks.DoDestination;
using DoNoteBuilder = MyPA.Tasks.DoNoteBuilder;
using DoNoteContext = MyPA.Tasks.DoNoteContext;
using DoTaskLine = MyPA.Tasks.DoTaskLine;
using EmailComposer = MyPA.Tasks.EmailComposer;
using EmailTransferOutcome = MyPA.Tasks.EmailTransferOutcome;
using EmailTransferResult = MyPA.Tasks.EmailTransferResult;
using ExportChoice = MyPA.Tasks.ExportChoice;
using ExportDestination = MyPA.Tasks.ExportDestination;
using ExportTelephoneChoice = MyPA.Tasks.ExportTelephoneChoice;
using ExportContactFields = MyPA.Tasks.ExportContactFields;
using FastCreateRequest = MyPA.Tasks.FastCreateRequest;
using FastCreateRules = MyPA.Tasks.FastCreateRules;
using TaskAuthority = MyPA.Tasks.TaskAuthority;
using RelayGroupResult = MyPA.Tasks.RelayGroupResult;
using RelayRequest = MyPA.Tasks.RelayRequest;
using RelaySyncGroupScope = MyPA.Tasks.RelaySyncGroupScope;
using RelayTaskContinuity = MyPA.Tasks.RelayTaskContinuity;
using TaskHolderMatch = MyPA.Tasks.TaskHolderMatch;
using TaskInspector = MyPA.Tasks.TaskInspector;
using TaskOpenResolver = MyPA.Tasks.TaskOpenResolver;
using TaskSubjectRules = MyPA.Tasks.TaskSubjectRules;
using FetchedTaskHolder = MyPA.Tasks.FetchedTaskHolder;
using FileScanState = MyPA.Tasks.FileScanState;
using HolderFolderOwner = MyPA.Tasks.HolderFolderOwner;
using HolderFolderRecord = MyPA.Tasks.HolderFolderRecord;
using HolderFolderStore = MyPA.Tasks.HolderFolderStore;
using VisittypeCoverResult = MyPA.Tasks.VisittypeCoverResult;
using RelayGroupSignature = MyPA.Tasks.RelayGroupSignature;
using PlanDayCarrier = MyPA.Tasks.PlanDayCarrier;
using RelayTaskMessageBuilder = MyPA.Tasks.RelayTaskMessageBuilder;
using RelayTaskMessageContext = MyPA.Tasks.RelayTaskMessageContext;
using RelayTaskMessagePreferences = MyPA.Tasks.RelayTaskMessagePreferences;
using RelayTaskTimeSource = MyPA.Tasks.RelayTaskTimeSource;
using RedirectDestination = MyPA.Tasks.RedirectDestination;
using TaskSetOperationPolicy = MyPA.Tasks.TaskSetOperationPolicy;
using TaskSetRefreshSolution = MyPA.Tasks.TaskSetRefreshSolution;
using TaskSetVerification = MyPA.Tasks.TaskSetVerification;
using TaskOrderCascade = MyPA.Tasks.TaskOrderCascade;
using TaskOrderCheck = MyPA.Tasks.TaskOrderCheck;
using BoardClientVerification = MyPA.Tasks.BoardClientVerification;
using BoardStepOffRequest = MyPA.Tasks.BoardStepOffRequest;
using BoardStepOffItem = MyPA.Tasks.BoardStepOffItem;
using BoardStepOffLine = MyPA.Tasks.BoardStepOffLine;
using BoardStepOffNoteBuilder = MyPA.Tasks.BoardStepOffNoteBuilder;
using BoardStepOffNoteRules = MyPA.Tasks.BoardStepOffNoteRules;
using BoardStepOffResult = MyPA.Tasks.BoardStepOffResult;
using BoardStepOffRules = MyPA.Tasks.BoardStepOffRules;
using BoardStepOffSubject = MyPA.Tasks.BoardStepOffSubject;
using HolderSelection = MyPA.Tasks.HolderSelection;
using WorkLogPromptResult = MyPA.Tasks.WorkLogPromptResult;
using WorkLogPrompt = MyPA.Tasks.WorkLogPrompt;
using WorkLogRecorder = MyPA.Tasks.WorkLogRecorder;
using WorkLogTransferEntry = MyPA.Tasks.WorkLogTransferEntry;
using WorkLogTransferResult = MyPA.Tasks.WorkLogTransferResult;
using WorkLogTransferStore = MyPA.Tasks.WorkLogTransferStore;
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
            /// Only a replan starting with Visibility New marks work as in progress; for any other
            /// visibility, or a null e, it stays as it was. The activity display is refreshed in
            /// every case.
            /// </summary>
            internal void Apply()
            {
                if (e?.Visibility == ReplanVisibility.New)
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
