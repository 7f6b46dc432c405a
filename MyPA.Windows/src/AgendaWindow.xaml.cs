/*
 * Hosts the mail sweep (triage) inside the mail view and switches the agenda window between the
 * sweep, the plain inbox list and other mail folders, keeping the choice in the user settings for
 * the next start-up. The first move reparents the triage list and reading pane into hosts the mail
 * view provides, then rebinds their data and the mail view's summary, apply text and apply button
 * to the agenda view model. WeightingChangedForSweep tracks the previous weighting in
 * _lastWeighting to tell entering the sweep from leaving it. The open, toggle and folder handlers
 * all route through OpenSweep or OpenInboxAsList, which point the sweep at the selected account's
 * inbox unless the sweep already has decisions. The rest opens the sweep's replies through the
 * mail view and places the thread popup.
 */
using MyPA.Agenda;
using MyPA.Contacts;
using MyPA.Mail;
using MyPA.Mail.Compose;
using MyPA.Mail.Reader;
using MyPA.Mail.View;
using MyPA.Planning;
using MyPA.Tasks;
using MyPACore.Properties;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using SortDescription = System.ComponentModel.SortDescription;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ctl = System.Windows.Controls;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Action = System.Action;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using DataFormats = System.Windows.DataFormats;
using Cursors = System.Windows.Input.Cursors;
using DragEventArgs = System.Windows.DragEventArgs;
using FlowDirection = System.Windows.FlowDirection;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IDataObject = System.Windows.IDataObject;
using Binding = System.Windows.Data.Binding;
using Application = System.Windows.Application;
using OlCategoryColor = Microsoft.Office.Interop.Outlook.OlCategoryColor;
using SystemColors = System.Windows.SystemColors;
using TextBox = System.Windows.Controls.TextBox;
using Window = MyPA.ModernWindow;

namespace MyPA
{
    /// <summary>
    /// Interaction logic for AgendaWindow.xaml
    /// </summary>
    public partial class AgendaWindow : Window, ITaskMenuHost
    {
        // The sweep begins life in the triage tab and moves into the mail view
        // once, when it is first shown.
        private bool _sweepMoved;
        /// <summary>
        /// The weighting seen on the previous call to WeightingChangedForSweep; starting at Day
        /// means the first switch to Triage counts as entering the sweep.
        /// </summary>
        private AgendaWeighting _lastWeighting = AgendaWeighting.Day;

        // After a close, a click that reopens the same task at once is the
        // close's own click going through: it would otherwise open again.
        private string _threadClosedForTaskId;
        /// <summary>
        /// Set with DateTime.UtcNow in ThreadPopup_Closed, beside the task id of the thread that
        /// was showing.
        /// </summary>
        private DateTime _threadClosedAtUtc;

        // The contacts popup's anchor and the task's participant ids, kept until it opens.
        private FrameworkElement _contactsAnchor;
        private List<string> _contactsTaskIds;

        // The mail view's events are hooked once.
        private bool _mailViewHooked;

        private DurationPopup _durations;
        private QuickTaskComposer _taskComposer;
        private QuickAppointmentComposer _appointmentComposer;
        private FrameworkElement _composeAnchor;
        private const double ComposeFormWidth = 560;
        private FrameworkElement _editAnchor;
        private MailComposeWindow _lastEmailWindow;
        private const double AutoScrollMargin = 24;
        private const double AutoScrollStep = 18;
        private const double BandOverhangTop = 7;
        private const double BandOverhangLeft = 8;
        private int? _rangeDragAnchorSlot;
        private DispatcherTimer _rangeScrollTimer;
        private double _rangeScrollDirection;
        private int _interactionDepth;
        private bool _refreshDeferred;
        private static bool _contextMenuHandlersRegistered;
        private static readonly object ContextMenuHandlerGate;
        /// <summary>
        /// A ConditionalWeakTable holds its ContextMenu keys weakly, so an entry here does not keep
        /// a closed menu alive once nothing else refers to it.
        /// </summary>
        private static readonly ConditionalWeakTable<ContextMenu, AgendaWindow> MenuOwners;
        private bool _deferredNeedsFullRefresh;
        private bool _timesheetLoaded;
        private bool _workLogHooked;
        private bool _timesheetStale;
        private WorkLogEntry _pendingWorkLogDelete;
        private WorkLogPrompt _workLogPrompt;
        private Action<WorkLogPromptResult> _workLogAnswered;
        private static readonly TimeSpan StatusTurn;
        private DispatcherTimer _activityTimer;
        private string _workTaskAsked;
        private OutlookTask _workTask;
        private DateTime _workTaskAt;
        private WorkLogEntry _lastLoggedWork;
        private string _meetingName;
        private string _meetingLocation;
        private int _meetingCommuteTime;
        private bool _meetingIsPrivate;
        private AgendaBlockViewModel _pendingClearOptionsHold;
        private Action<string> _pendingAccountAction;
        private string _pendingDeleteAppointmentId;
        private static readonly TimeSpan AppointmentSearchDelay;
        private DispatcherTimer _appointmentSearchTimer;
        private DateTime? _dayBeforeSearch;
        private readonly string _initialAccountId;
        private Point _dragStartPoint;
        private bool _isDragSuppressed;
        private ListBoxItem _dragCandidate;
        private bool _isRefreshing;
        private bool _suppressFilterReapply;
        private int _waitCursorDepth;
        private TaskCardViewModel _pendingEditCard;
        private CardEditKind _pendingEditKind;
        private FrameworkElement _pendingEditElement;
        private DragAdorner _dragAdorner;
        private AdornerLayer _dragAdornerLayer;
        private bool _suppressDurationLostFocusCommit;
        private bool _suppressTitleLostFocusCommit;
        private TaskCardViewModel _activeDurationEditor;
        private IDisposable _gestureSuspension;
        private ContentControl _activeDurationEditorHost;
        private readonly TextBox _sharedDurationTextBox;
        private bool _hasLoadedInitialData;
        private static DayOfWeek _lastWorkingDayOfWeek;
        private bool _refreshRequestedWhileBusy;
        private bool _pendingAlertRefresh;
        private bool _alertRefreshRequestedWhileBusy;
        private bool _isAlertRefreshInProgress;
        private readonly DispatcherTimer _searchDebounceTimer;
        private bool _suppressSearchBoxUpdate;
        private TaskCardViewModel _categoryMenuPrimary;
        private List<TaskCardViewModel> _categoryMenuSelection;
        private int _categoryMenuVersion;
        private MenuItem _categoryMenuOwner;
        private bool _categoryMenuRebuiltLastOpen;
        private HashSet<TaskCardViewModel> _selectionContextCards;
        private bool _suppressSelectionSnapshotUpdates;
        private TaskBoardLoadResult _cachedData;
        private bool _isLoadingOverlayVisible;
        internal const string NoCategoryTooltipText = "(no category)";
        private const double LoadingOverlayDimOpacity = 0.15;
        public static readonly DependencyProperty IsInteractiveElementProperty;
        private static readonly Dictionary<OlCategoryColor, Color> CategoryColorMap;
        internal static readonly Dictionary<OlCategoryColor, SolidColorBrush> CategoryBrushCache;
        internal static readonly SolidColorBrush FallbackCategoryBrush;
        private static readonly Brush FilterActiveBorderBrush;
        private static readonly Brush FilterActiveBackgroundBrush;
        private const string ThisWeekTimeframe = "This week";
        private const int BoardCatchUpBulkThreshold = 12;
        private const int BulkConfirmThreshold = 10;
        private static readonly string[] BoardExportHeaders;
        private static readonly TimeSpan AttachHoverDelay;
        private TaskCardViewModel _attachCandidate;
        private DateTime _attachHoverStartedUtc;
        private TaskCardViewModel _attachTargetCard;
        private static readonly Duration ColumnCollapseDuration;
        private bool _isBacklogColumnCollapsed;
        private bool _isDoneColumnCollapsed;
        private static readonly TimeSpan[] RecurringRegenerationRetryDelays;
        private DeferredSettle _deferredSettle;
        private List<TaskPlacement> _deferredRemovalRestore;
        private Point? _triageDragStart;
        private SweepSuggestionViewModel _triageDragRow;
        private bool _triageBusy;
        private SweepRowMessage _readingMessage;
        private const double SmallestPaneShare = 0.2;
        private const double LargestPaneShare = 0.8;
        private readonly AgendaViewModel _viewModel;
        private readonly DateTime? _initialDate;
        private readonly string _initialAppointmentId;
        private bool _allowClose;
        private bool _deferInitialLoad;
        private bool _initialLoadPending;
        private bool _initialLoadCompleted;
        private bool _eventsHooked;
        private bool _waitingForInitialPlan;
        private bool _pendingScrollToCurrentTime;
        private readonly DispatcherTimer _currentTimeTimer;
        private bool _initialPlacementApplied;
        private bool _isReplanInProgress;
        private bool _hasDisplayedPlan;
        private bool _isContentDimmed;
        private bool _isReplanOverlayActive;
        private bool _isClosed;
        private bool _hasShownInitialOverlay;
        private bool _initialWaitCursorHeld;
        private bool _storeHooked;
        private bool _planHooked;
        private DateTime _lastObservedDate;
        private static readonly TimeSpan InitialLoadReplanWait;
        private const string RefreshProgressMessage = "Refreshing agenda...";
        private const string NoPlanInProgressMessage = "Creating your plan. Please wait...";
        private const string NoPlanClearedMessage = "There is no plan for this day.\nUse the refresh button beside \"Last updated\" to rebuild it.";
        private const double DefaultWindowWidth = 1340;
        private const double DefaultWindowHeight = 960;
        private const double MaximiseBelowWorkAreaWidth = 1600;
        private const double MaximiseBelowWorkAreaHeight = 1000;
        private static readonly TimeSpan ReplanOverlayFadeInDuration;
        private static readonly TimeSpan ReplanOverlayFadeOutDuration;
        private const double DimmedContentOpacity = 0.15;
        private const string InitialOverlayMessage = "Opening MyPA Planner...";
        private const string DefaultOverlayMessage = "Creating your plan...";
        private static readonly TimeSpan ScrollToNowAnimationDuration;
        public static readonly DependencyProperty ScrollAnimationOffsetProperty;
        private Task _initialLoad;
        private bool _ingestNeedsReload;
        private DispatcherTimer _ingestSettleTimer;
        private static readonly TimeSpan IngestSettleDelay;
        private bool _panelRedrawQueued;
        private bool _panelsStale;
        private Func<Task> _pendingPlanRedraw;
        private bool _boardCatchUpQueued;
        private static readonly TimeSpan HealthChipDwell;
        private DateTime _healthChipShownAt;
        private DispatcherTimer _healthChipHideTimer;
        private AgendaWeighting? _tabToRestoreOnLoad;
        private const int OffsetRestoreAttempts = 8;
        private static readonly TimeSpan ContactsPrimeLimit;

        private void MoveSweepIntoMail()
        {
            // Returning before the flag is set leaves the move open for a later call once the mail
            // view, the triage root and the view model all exist.
            if (_sweepMoved || MailViewControl == null
                || TriageContentRoot == null || _viewModel == null) return;
            _sweepMoved = true;

            // It lives in the triage tab until now.
            if (TriageContentRoot.Parent is Panel home)
                home.Children.Remove(TriageContentRoot);
            // Clears the row the root held in its old grid so it does not carry a stale Grid.Row
            // into its new host.
            Grid.SetRow(TriageContentRoot, 0);
            // Once reparented, the root would inherit the mail view's DataContext, so it is bound
            // straight to the agenda view model's Triage.
            TriageContentRoot.SetBinding(DataContextProperty,
                new Binding(nameof(AgendaViewModel.Triage)) { Source = _viewModel });
            // A WPF element can have only one parent, which is why it is removed from its old
            // panel first; assigning Child while it is still there would throw.
            MailViewControl.SweepHost.Child = TriageContentRoot;
            // The reading pane moves the same way, into the mail view's own pane host.
            if (TriageReadingPane.Parent is Panel reference)
                reference.Children.Remove(TriageReadingPane);
            MailViewControl.SweepPaneHost.Child = TriageReadingPane;

            // The splitters move nothing here: the widths are given.
            foreach (var splitter in TriageContentRoot.Children.OfType<GridSplitter>().ToList())
                splitter.Visibility = Visibility.Collapsed;
            // The list takes the whole width and the old pane column shrinks to nothing, because
            // the reading pane now sits in SweepPaneHost and would otherwise leave an empty gap.
            TriageListColumn.MinWidth = 0;
            TriageListColumn.Width = new GridLength(1, GridUnitType.Star);
            TriagePaneColumn.MinWidth = 0;
            TriagePaneColumn.Width = new GridLength(0);

            // Left 16, top 12, right 12, bottom 16 around the queue in its new place.
            TriageQueue.Margin = new Thickness(16, 12, 12, 16);

            // No focus rectangle is drawn around the whole sweep when it takes focus.
            TriageContentRoot.FocusVisualStyle = null;

            // The counts, the apply, and whether it has anything are now the live view's.
            MailViewControl.SweepSummaryText.SetBinding(TextBlock.TextProperty,
                new Binding($"{nameof(AgendaViewModel.Triage)}.{nameof(TriageViewModel.SweepSummaryText)}")
                { Source = _viewModel });
            // The apply text comes from the agenda view model itself, not from Triage, unlike the
            // summary and the enabled state.
            MailViewControl.SweepApplyText.SetBinding(TextBlock.TextProperty,
                new Binding(nameof(AgendaViewModel.SweepApplyText)) { Source = _viewModel });
            // The mail view's apply button is enabled only while the triage can apply.
            MailViewControl.SweepApplyButton.SetBinding(IsEnabledProperty,
                new Binding($"{nameof(AgendaViewModel.Triage)}.{nameof(TriageViewModel.CanApply)}")
                { Source = _viewModel });
            // Reuses the window's own apply handler with the mail view's button as sender; because
            // of the _sweepMoved guard this subscription is made only once.
            MailViewControl.ApplyRequested += (s, e) =>
                ApplyButton_Click(MailViewControl.SweepApplyButton, new RoutedEventArgs());
        }

        /// <summary>
        /// Called when the weighting changes. Day to Triage hooks and moves the sweep, sets
        /// SweepShowing true and queues EnteredSweep; Triage to Mail sets SweepShowing false and
        /// calls LeaveSweepTab.
        /// </summary>
        private void WeightingChangedForSweep()
        {
            var weighting = _viewModel.Weighting;
            var previous = _lastWeighting;
            // Recorded before the branches so the next call compares against this weighting.
            _lastWeighting = weighting;

            // Sweeping happens in the mail view, so the sweep is brought there.
            if (weighting == AgendaWeighting.Triage)
            {
                HookMailView();
                MoveSweepIntoMail();
            }

            // The mail view is told whether the sweep is showing.
            if (_viewModel.MailView != null)
                _viewModel.MailView.SweepShowing = weighting == AgendaWeighting.Triage;

            // Leaving the sweep, however it was left.
            if (previous == AgendaWeighting.Triage && weighting != AgendaWeighting.Triage)
                LeaveSweepTab();

            // Entering it is finished once the view is on screen.
            if (weighting == AgendaWeighting.Triage && previous != AgendaWeighting.Triage)
                Dispatcher.BeginInvoke(new Action(EnteredSweep), DispatcherPriority.Background);
        }

        private void EnteredSweep()
        {
            // The weighting is read again because the tab may have changed between queueing and
            // running.
            if (_viewModel.Weighting != AgendaWeighting.Triage) return;       // left before shown
            EnterSweepTab();
            ShowSweepFolderInMail();
        }

        private void ShowSweepFolderInMail()
        {
            // Nothing is shown without a triage or before it has a target folder; the mail view
            // may also be null.
            var triage = _triageViewModel;
            if (triage == null || string.IsNullOrEmpty(triage.FolderEntryId)) return;
            _viewModel.MailView?.ShowSweepFolder(
                triage.SelectedAccount?.AccountEntryId, triage.FolderEntryId);
        }

        /// <summary>Into the sweep, pointed at the open account's inbox when it
        /// is not already asking about it.</summary>
        private void OpenSweep()
        {
            // Stops at once when EnsureSmartSweepAllowed returns false, before the preference is
            // saved.
            if (!EnsureSmartSweepAllowed()) return;
            // The sweep preference is stored before switching, so the next start-up resumes in the
            // sweep.
            SaveInboxView(sweep: true);
            bool pointed = PointSweepAtMailAccount();
            // Already on the sweep: the folder is shown again only when the sweep was just
            // re-pointed; from any other tab the weighting is set to Triage.
            if (_viewModel.Weighting == AgendaWeighting.Triage)
            {
                if (pointed && _triageViewModel != null) ShowTriageForCurrentFolder(_triageViewModel);
            }
            else _viewModel.Weighting = AgendaWeighting.Triage;
        }

        /// <summary>To the inbox itself, the messages as they are.</summary>
        private void OpenInboxAsList()
        {
            // Stores the list preference first, so a later start-up or inbox open stays on the
            // list.
            SaveInboxView(sweep: false);
            // Leaves the sweep for the mail tab; other tabs keep their weighting.
            if (_viewModel.Weighting == AgendaWeighting.Triage)
                _viewModel.Weighting = AgendaWeighting.Mail;
            // The inbox is opened when another folder is showing.
            var mail = _viewModel.MailView;
            // The inbox is the first folder of kind Inbox; with none found, the selection is left
            // as it is.
            var inbox = mail?.AllFolders.FirstOrDefault(f => f.Kind == MailFolderKind.Inbox);
            // An inbox already selected is not reopened.
            if (mail != null && inbox != null && mail.SelectedFolder?.Kind != MailFolderKind.Inbox)
                mail.OpenFolder(inbox);
        }

        /// <summary>Remembers the view for the next start-up.</summary>
        private static void SaveInboxView(bool sweep)
        {
            var settings = Settings.Default;
            // An unchanged value skips the write to the settings store.
            if (settings.MailInboxSweepView == sweep) return;
            settings.MailInboxSweepView = sweep;
            // A failed save is only logged; the in-memory setting keeps the new value for the rest
            // of the session.
            try { settings.Save(); }
            catch (Exception ex) { Logger.LogVerbose($"Could not save the inbox's view: {ex.Message}"); }
        }

        /// <summary>Points the sweep at the open account's inbox; true when
        /// something was pointed. A sweep with decisions is never re-pointed.</summary>
        private bool PointSweepAtMailAccount()
        {
            // With no mail view, no selected account or an empty entry id, nothing is pointed.
            var entryId = _viewModel.MailView?.SelectedAccount?.EntryId;
            if (string.IsNullOrEmpty(entryId)) return false;
            // Planner.Singleton may be null and the lookup may return no value or an empty folder
            // id; each of these answers false.
            var inbox = Planner.Singleton?.GetInboxFolder(entryId);
            if (!inbox.HasValue || string.IsNullOrEmpty(inbox.Value.FolderEntryId)) return false;
            var triage = _viewModel.Triage;
            // With no triage yet, one is created already aimed at the inbox, and that counts as
            // pointed.
            if (triage == null)
            {
                // Going straight to sweep, before the sweep exists.
                EnsureTriage(inbox.Value.FolderEntryId, inbox.Value.StoreEntryId);
                return true;
            }
            // Folder ids are compared without regard to case; the same inbox needs no re-pointing,
            // so the answer is false.
            if (string.Equals(triage.FolderEntryId, inbox.Value.FolderEntryId, StringComparison.OrdinalIgnoreCase)) return false;
            if (triage.HasDecisions) return false;
            // Retargets the existing triage at the inbox and its store.
            triage.SetTargetFolder(inbox.Value.FolderEntryId, inbox.Value.StoreEntryId);
            return true;
        }

        /// <summary>The start-up point: an open inbox, with the sweep preferred,
        /// opens the sweep.</summary>
        private void ResumeInboxView()
        {
            // Acts only on the mail tab with the inbox selected; anything else leaves the start-up
            // view alone.
            var mail = _viewModel?.MailView;
            if (mail == null || _viewModel.Weighting != AgendaWeighting.Mail
                || mail.SelectedFolder?.Kind != MailFolderKind.Inbox) return;
            // The sweep opens only when the inbox is open, the sweep view is preferred and
            // ReplanCoordinator.MayPlan is true; otherwise the list stays.
            if (mail.IsInboxOpen && Settings.Default.MailInboxSweepView && ReplanCoordinator.MayPlan) OpenSweep();
        }

        /// <summary>A folder chosen to view brings the mail tab back from the sweep.
        /// The inbox, with the preference for it, is the sweep instead.</summary>
        private void MailView_FolderOpened(object sender, MailFolderInfo folder)
        {
            // With the preference set but MayPlan false, the inbox falls through and is shown as a
            // list on the mail tab.
            if (folder?.Kind == MailFolderKind.Inbox && Settings.Default.MailInboxSweepView && ReplanCoordinator.MayPlan)
            {
                OpenSweep();
                // Returning here keeps the weighting from being forced back to Mail right after
                // OpenSweep set Triage.
                return;
            }
            // Any other folder, or the inbox without the preference, leaves the sweep for the mail
            // tab.
            if (_viewModel.Weighting == AgendaWeighting.Triage)
                _viewModel.Weighting = AgendaWeighting.Mail;
            // The folder list's count of what is left to get through.
            UpdateMailSweepCount();
        }

        /// <summary>The toggle answered: the inbox or the sweep.</summary>
        private void MailView_SweepViewRequested(object sender, bool sweep)
        {
            // True opens the sweep; false shows the inbox as a list.
            if (sweep) OpenSweep();
            else OpenInboxAsList();
        }

        private void UpdateMailSweepCount()
        {
            var mail = _viewModel?.MailView;
            if (mail == null) return;
            // The account is matched to a triage board by entry id, ignoring case.
            var account = mail.SelectedAccount?.EntryId;
            var triage = _triageViewModel;
            var board = triage?.Accounts.FirstOrDefault(
                a => string.Equals(a.AccountEntryId, account, StringComparison.OrdinalIgnoreCase));
            // Passes the board's Count, say 5, only when a matching board shows its queue; with no
            // triage, no matching board or no queue shown, -1 is passed.
            mail.SetSweepCount(board != null && board.ShowsQueue ? board.Count : -1);
        }

        /// <summary>The sweep's own reply buttons for the message open there.</summary>
        private void TriageReadingPane_ReplyRequested(object sender, MessageReplyKind kind)
        {
            // With no message open in the sweep's reading pane there is nothing to reply to.
            var entry = TriageReadingPane.EntryId;
            if (string.IsNullOrEmpty(entry)) return;
            // Forward maps to Forward, ReplyAll to ReplyAll and every other kind to Reply; the
            // mode is used only on the fallback path below.
            var mode = kind == MessageReplyKind.Forward ? MailComposeKind.Forward
                : kind == MessageReplyKind.ReplyAll ? MailComposeKind.ReplyAll: MailComposeKind.Reply;
            // Through the mail view's reply path when there is one.
            if (MailViewControl != null)
                MailViewControl.StartReplyTo(kind, entry, TriageReadingPane.StoreId);
            else
                MailComposeWindow.OpenReply(this, _viewModel.MailView?.SelectedAccount?.EntryId,
                    mode, entry, TriageReadingPane.StoreId);
        }

        /// <summary>The expander opens and closes the thread.</summary>
        private void ThreadToggle_Click(object sender, RoutedEventArgs e)
        {
            // The block view model comes from the button's Tag; a block without a thread is
            // ignored.
            var block = (sender as FrameworkElement)?.Tag as AgendaBlockItemViewModel;
            if (block?.Thread == null) return;
            // Marking the click handled stops it bubbling to ancestor elements, so the card under
            // the expander does not also react.
            e.Handled = true;
            block.Thread.Toggle();
        }

        /// <summary>Shows the thread over the timeline beside its anchor, under it when
        /// asked, and centred when there is no anchor.</summary>
        private void ShowThreadPopup(ThreadViewModel thread, UIElement anchor, bool below = false)
        {
            if (thread == null || ThreadPopup == null) return;
            // Closing first makes the popup recompute its placement when it is opened again at the
            // new anchor.
            ThreadPopup.IsOpen = false;
            // The contacts popup and picker popups are closed so only the thread floats over the
            // timeline.
            if (ContactsPopup != null) ContactsPopup.IsOpen = false;
            ClosePickerPopups();
            ThreadPopupHost.Content = thread;
            // The callback is consulted only when Placement is Custom, which is the below case.
            ThreadPopup.CustomPopupPlacementCallback = UnderCard;
            ThreadPopup.PlacementTarget = anchor ?? (UIElement)this;
            // No anchor centres the popup on the window; below uses UnderCard; otherwise it opens
            // to the anchor's right.
            ThreadPopup.Placement = anchor == null ? PlacementMode.Center
                : below ? PlacementMode.Custom : PlacementMode.Right;
            ThreadPopup.IsOpen = true;
            // Ensure is called after the popup is open, on the thread now shown as its content.
            thread.Ensure();
        }

        /// <summary>Hangs the popup under the element it came from.</summary>
        private static CustomPopupPlacement[] UnderCard(Size popupSize, Size targetSize, Point offset)
        {
            // The popup's top-left sits at the anchor's bottom-left, so for a 40-high card it
            // opens 40 below the card's top; PopupPrimaryAxis.None gives no preferred axis for
            // shifting it on screen.
            return new[] { new CustomPopupPlacement(new Point(0, targetSize.Height), PopupPrimaryAxis.None) };
        }

        private void ThreadPopupClose_Click(object sender, RoutedEventArgs e)
        {
            if (ThreadPopup != null) ThreadPopup.IsOpen = false;
        }

        // Remembers whose thread closed and when.
        private void ThreadPopup_Closed(object sender, EventArgs e)
        {
            // Null when the popup's content is not a thread or the thread has no task.
            _threadClosedForTaskId = (ThreadPopupHost?.Content as ThreadViewModel)?.Task?.Id;
            _threadClosedAtUtc = DateTime.UtcNow;
        }
    }
}
