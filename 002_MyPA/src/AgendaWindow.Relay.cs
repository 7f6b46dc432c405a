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
        #region Sweep grouping

        /// <summary>
        /// Orders sweep suggestion groups by the given action order and
        /// labels each group with its destination and count.
        /// </summary>
        private sealed class SweepGrouping
        {
            public SweepAction[] order;

            public SweepDestinations destinations;

            /// <summary>
            /// Groups are ranked by their action's position in order. Actions not listed in order
            /// get int.MaxValue, so they sort after all listed ones.
            /// </summary>
            internal int GroupRank(IGrouping<SweepAction, SweepSuggestionViewModel> g)
            {
                int index = Array.IndexOf(order, g.Key);
                if (index < 0)
                {
                    return int.MaxValue;
                }

                return index;
            }

            /// <summary>
            /// The label is built from the action, the number of suggestions in the group and the
            /// destinations. The group is enumerated again to count it.
            /// </summary>
            internal string GroupLabel(IGrouping<SweepAction, SweepSuggestionViewModel> g)
            {
                return DescribeDestination(g.Key, g.Count(), destinations);
            }
        }

        #endregion
    }
}
