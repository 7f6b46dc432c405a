using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Agenda;
using MyPA.Diagram;
using MyPA.Licensing;
using MyPA.Planning;
using MyPA.Tasks;
using MyPA.Timesheet;
using BalloonButton = MyPA.Tasks.BalloonButton;
using BoardColumn = MyPA.Tasks.BoardColumn;
using CalendarVisittypeKind = MyPA.CalendarVisittypeKind;
using CapacityFigure = MyPA.Tasks.CapacityFigure;
using CardStats = MyPA.Tasks.CardStats;
using ClientKeyExtractor = MyPA.Tasks.ClientKeyExtractor;
using ClientTimesheet = MyPA.ClientTimesheet;
using ClientTimesheetStore = MyPA.ClientTimesheetStore;
using ClaimFlow = MyPA.Tasks.ClaimFlow;
using ContactEmailFlow = MyPA.Tasks.ContactEmailFlow;
using ContactCoverRead = MyPA.Tasks.ContactCoverRead;
using ContactFetchFlow = MyPA.Tasks.ContactFetchFlow;
using ContactRoster = MyPA.Tasks.ContactRoster;
using CommunicationMediumIndex = MyPA.Tasks.CommunicationMediumIndex;
using CommunicationMediumInfo = MyPA.Tasks.CommunicationMediumInfo;
using CommunicationMediumKind = MyPA.Tasks.CommunicationMediumKind;
using CommunicationMediumPlanner = MyPA.Tasks.CommunicationMediumPlanner;
using CommunicationMediumAttachments = MyPA.Tasks.CommunicationMediumAttachments;
using CommunicationMediumAttachmentData = MyPA.Tasks.CommunicationMediumAttachmentData;
using CommunicationMediumAttachmentSummary = MyPA.Tasks.CommunicationMediumAttachmentSummary;
using CommunicationMediumAttachmentCodec = MyPA.Tasks.CommunicationMediumAttachmentCodec;
using ContactCategoryPolicy = MyPA.Tasks.ContactCategoryPolicy;
using ContactBookDocument = MyPA.Tasks.ContactBookDocument;
using ContactBookDocumentCodec = MyPA.Tasks.ContactBookDocumentCodec;
using ContactBookPathStore = MyPA.Tasks.ContactBookPathStore;
using DeferralMessageBuilder = MyPA.Tasks.DeferralMessageBuilder;
using DeferralMessageContext = MyPA.Tasks.DeferralMessageContext;
using DeferralMessagePreferences = MyPA.Tasks.DeferralMessagePreferences;
using DeferralTaskLine = MyPA.Tasks.DeferralTaskLine;
using DeferChoice = MyPA.Tasks.DeferChoice;
using DnaSectionKind = MyPA.Tasks.DnaSectionKind;
using DnaSectionLimits = MyPA.Tasks.DnaSectionLimits;
using DoDestination = MyPA.Tasks.DoDestination;
using DoNoteBuilder = MyPA.Tasks.DoNoteBuilder;
using DoNoteContext = MyPA.Tasks.DoNoteContext;
using DoTaskLine = MyPA.Tasks.DoTaskLine;
using DueGroupKind = MyPA.Tasks.DueGroupKind;
using EmailComposer = MyPA.Tasks.EmailComposer;
using EmailTransferOutcome = MyPA.Tasks.EmailTransferOutcome;
using EmailTransferResult = MyPA.Tasks.EmailTransferResult;
using ExportChoice = MyPA.Tasks.ExportChoice;
using ExportDestination = MyPA.Tasks.ExportDestination;
using ExportTelephoneChoice = MyPA.Tasks.ExportTelephoneChoice;
using ExportBatchFlow = MyPA.Tasks.ExportBatchFlow;
using ExportBatchMemory = MyPA.Tasks.ExportBatchMemory;
using ExportContactFields = MyPA.Tasks.ExportContactFields;
using ExportWriteItem = MyPA.Tasks.ExportWriteItem;
using FastCreateChoice = MyPA.Tasks.FastCreateChoice;
using FastCreateRequest = MyPA.Tasks.FastCreateRequest;
using IndentResult = MyPA.Tasks.IndentResult;
using IndentVerdict = MyPA.Tasks.IndentVerdict;
using TaskAuthority = MyPA.Tasks.TaskAuthority;
using TaskAuthorityChoice = MyPA.Tasks.TaskAuthorityChoice;
using RelayAction = MyPA.Tasks.RelayAction;
using RelayGroup = MyPA.Tasks.RelayGroup;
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
using DropDownButton = MyPA.Tasks.DropDownButton;
using WpfControl = System.Windows.Controls.Control;
using MyPA.TimeAssessment;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class AgendaWindow
    {
        #region Contact Book items in the Day Plan

        /// <summary>
        /// Shows a Contact Book item in the Day Plan: an appointment is opened
        /// directly; a task goes to the first upcoming appointment that carries
        /// it, or else to its due date (not before today), and is highlighted.
        /// </summary>
        sealed class ContactBookItemReveal
        {
            public MyPA.Contacts.ContactItemCard card;

            public AgendaWindow window;

            /// <summary>
            /// async void is used, so exceptions are caught here and logged, not handed to the
            /// caller. Returns at once if there is no view model or no card.
            /// </summary>
            internal async void Run()
            {
                AgendaViewModel viewModel = window._viewModel;
                if (viewModel == null || card == null)
                {
                    return;
                }

                try
                {
                    AppointmentTaskMatch match = new AppointmentTaskMatch();
                    if (card.Appointment != null)
                    {
                        // An appointment is shown on its own start date in day weighting, found by
                        // its id.
                        viewModel.Weighting = AgendaWeighting.Day;
                        await viewModel.ShowAppointment(card.Appointment.AgendaStart.Date, card.Appointment.Id);
                    }
                    else
                    {
                        match.task = card.Task;
                        // A task with no id is skipped without notice.
                        if (match.task != null && !string.IsNullOrEmpty(match.task.Id))
                        {
                            match.now = DateTime.Now;
                            // A missing planner, store or snapshot counts as no appointments, so
                            // the due date decides where the task is shown.
                            IEnumerable<OutlookAppointment> source = (Planner.Singleton?.Store?.Snapshot()?.Appointments ?? Array.Empty<OutlookAppointment>()).Where(match.IsUpcomingWithTask);
                            // The earliest-starting upcoming appointment that carries the task
                            // wins.
                            OutlookAppointment first = source.OrderBy((OutlookAppointment a) => a.AgendaStart).FirstOrDefault();
                            DateTime? dueDate;
                            // A due date only counts if it is after DateTime.MinValue and before
                            // year 4500. Anything else is treated as no due date.
                            if (match.task.DueDate > DateTime.MinValue && match.task.DueDate.Year < 4500)
                            {
                                DateTime value = match.task.DueDate;
                                value = value.Date;
                                dueDate = value;
                            }
                            else
                            {
                                dueDate = null;
                            }

                            DateTime? dueDate2 = dueDate;
                            // Example: with no appointment, a due date a week back and today the
                            // 10th, the 10th is shown. Past or missing due dates fall back to
                            // today.
                            DateTime date = first?.AgendaStart.Date ?? ((!dueDate2.HasValue || dueDate2.Value < DateTime.Today) ? DateTime.Today : dueDate2.Value);
                            viewModel.Weighting = AgendaWeighting.Day;
                            await viewModel.ShowAppointment(date, first?.Id);
                            // The second argument is true only when no appointment carries the
                            // task.
                            viewModel.SetHighlightedTask(match.task.Id, first == null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Could not show a Contact Book item in the Day Plan.", ex);
                }
            }
        }
        #endregion
    }
}
