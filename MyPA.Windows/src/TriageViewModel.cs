using Microsoft.Office.Interop.Outlook;
using MyPA.Planning;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Action = System.Action;
using Exception = System.Exception;

namespace MyPA
{
    internal sealed class TriageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// This caps both the collection and live arrivals. Meetings that begin today are the only
        /// arrivals that may exceed it.
        /// </summary>
        internal const int MaxSuggestionCount = 200;

        private static readonly Color FallbackCategoryColor = Colors.Gray;
        /// <summary>
        /// Colours Outlook defines but this table lacks fall back to grey.
        /// </summary>
        private static readonly Dictionary<OlCategoryColor, Color> CategoryColorMap = new Dictionary<OlCategoryColor, Color>
        {
            [OlCategoryColor.olCategoryColorNone] = Colors.Transparent,
            [OlCategoryColor.olCategoryColorBlack] = Colors.Black,
            [OlCategoryColor.olCategoryColorBlue] = Colors.SteelBlue,
            [OlCategoryColor.olCategoryColorGreen] = Colors.SeaGreen,
            [OlCategoryColor.olCategoryColorMaroon] = Colors.Maroon,
            [OlCategoryColor.olCategoryColorDarkBlue] = Colors.Navy,
            [OlCategoryColor.olCategoryColorOlive] = Colors.DarkOliveGreen,
            [OlCategoryColor.olCategoryColorPurple] = Colors.DarkMagenta,
            [OlCategoryColor.olCategoryColorRed] = Colors.Crimson,
            [OlCategoryColor.olCategoryColorGray] = Colors.Silver,
            [OlCategoryColor.olCategoryColorTeal] = Colors.Teal,
            [OlCategoryColor.olCategoryColorYellow] = Colors.Goldenrod
        };

        /// <summary>
        /// One comparer, which holds no state, is shared by the load and SortSuggestions.
        /// </summary>
        private static readonly SweepSuggestionComparer _suggestionComparer = new SweepSuggestionComparer();
        internal static IComparer Comparer => _suggestionComparer;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<string> ErrorReported;
        public event EventHandler<string> NoticeReported;
        public event EventHandler<int> ArrivalsIngested;
        public event EventHandler<int> DepartedDropped;
        public event EventHandler<bool> BusyChanged;
        public event EventHandler ViewRefreshRequested;
        public event EventHandler<SweepsAppliedEventArgs> SweepApplied;
        internal Func<SweepSuggestion, LinkChoice> TaskLinkPicker { get; set; }
        internal event EventHandler<TriageDisruption> MeetingDisrupted;

        private readonly Planner _planner;
        private readonly Dispatcher _dispatcher;
        private ISweepSuggestionSource _source;
        /// <summary>
        /// Null when the source is not an engine. Arrivals and reconcile then do nothing.
        /// </summary>
        private SweepSuggestionEngine _engine;
        private CancellationTokenSource _loadCancellation;
        private bool _isLoadingSuggestions;
        private bool _isApplying;
        private bool _refreshScheduled;
        private bool _statusUpdateScheduled;
        /// <summary>
        /// Counts consecutive empty readings while rows are showing. It is reset by any reading
        /// that passes.
        /// </summary>
        private int _emptySnapshotStreak;
        private readonly InboxWatcher _watcher;
        private TriageAccountViewModel _selectedAccount;
        private readonly CollectionViewSource _viewSource;
        private readonly ListCollectionView _sortedView;
        private Dictionary<string, CategoryOption> _categoryLookup;
        private string _folderEntryId;
        private string _storeId;
        private string _statusText;
        private string _taskCreationSummaryText;
        private string _taskCreationDurationDetail;
        private string _loadingMessage;
        private string _backlogNoticeText;
        private ArchiveTrainingNotice _archiveNotice;
        private string _archiveNoticeDetail;
        private string _accountDisplayName;
        private string _folderDisplayName;
        private bool _isLoading;
        private bool _isSuggestionLimitReached;
        private bool _hasPendingChanges;
        /// <summary>
        /// Bumped on every folder switch. Async work compares it after each await.
        /// </summary>
        private int _folderGeneration;
        private bool _reloadRequested;
        private const string DefaultEmptyHeadline = "Nothing to triage";
        private const string DefaultEmptySummary = "Watching for new mail.";
        private string _loadedFolderEntryId;
        private string _loadedStoreId;
        private bool _hasLoaded;
        /// <summary>
        /// The tracker holds the folder ids and dates that reconcile compares each reading against.
        /// </summary>
        private readonly InboxArrivalTracker _arrivals = new InboxArrivalTracker();
        /// <summary>
        /// The ledger records which rows are decided and in what order. DecidedRows is rebuilt from
        /// it.
        /// </summary>
        private readonly TriageDecisionLedger _decisions = new TriageDecisionLedger();
        private readonly ObservableCollection<SweepSuggestionViewModel> _allSuggestions = new ObservableCollection<SweepSuggestionViewModel>();
        private readonly ObservableCollection<CategoryOption> _categoryOptions = new ObservableCollection<CategoryOption>();
        public ObservableCollection<TriageGroupViewModel> Groups { get; } = new ObservableCollection<TriageGroupViewModel>();

        /// <summary>
        /// The expanded band's neighbours, fixed when the layout is built. Recomputed in place for every
        /// row resolved, so the list scrolls under a rail that never moves.
        /// </summary>
        public IReadOnlyList<TriageGroupViewModel> GroupsAbove { get; private set; } = Array.Empty<TriageGroupViewModel>();

        public IReadOnlyList<TriageGroupViewModel> GroupsBelow { get; private set; } = Array.Empty<TriageGroupViewModel>();

        /// <summary>
        /// Bands hooked for layout events, so each band is hooked and unhooked exactly once.
        /// </summary>
        private readonly HashSet<TriageGroupViewModel> _layoutHooked = new HashSet<TriageGroupViewModel>();

        public ObservableCollection<SweepSuggestionViewModel> DecidedRows { get; } = new ObservableCollection<SweepSuggestionViewModel>();

        public string EmptyHeadlineText { get; private set; } = DefaultEmptyHeadline;

        public string EmptySummaryText { get; private set; } = DefaultEmptySummary;

        public ObservableCollection<TriageAccountViewModel> Accounts { get; } = new ObservableCollection<TriageAccountViewModel>();
        /// <summary>
        /// EntryIds are compared ignoring case throughout, so one message is never announced twice.
        /// </summary>
        private readonly HashSet<string> _announcedDisruptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Arrivals the store answered for while the row list was full, held back rather than judged.
        /// Cleared only when a reconcile reads the folder back and shows them gone — the current store
        /// walk can answer still holding a deleted message, and the one after that promotes the stand-in.
        /// </summary>
        private readonly HashSet<string> _arrivalsHeldBack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Arrivals already asked about while the row list was full, whether taken or declined. Charged
        /// to either outcome: charging only the declined would walk an unchanged inbox's tail in full
        /// after every arrival, and re-ask every message the store keeps answering for.
        /// </summary>
        private readonly HashSet<string> _arrivalsExaminedWhileFull = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// -1 matches no folder generation until the first load starts.
        /// </summary>
        private int _loadingGeneration = -1;
        /// <summary>
        /// One permit, so batches are written one after another in the order they were taken.
        /// </summary>
        private readonly SemaphoreSlim _applyGate = new SemaphoreSlim(1, 1);

        public TriageViewModel(Planner planner, Dispatcher dispatcher, string folderEntryId, string storeId)
        {
            // A missing planner is reported as not initialized rather than as a bad argument.
            _planner = planner ?? throw new InvalidOperationException("Planner is not initialized.");
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            _folderEntryId = folderEntryId;
            _storeId = storeId;

            _viewSource = new CollectionViewSource { Source = _allSuggestions };
            // The view is the default view over _allSuggestions. RefreshView re-applies whatever
            // sort it has.
            _sortedView = (ListCollectionView)_viewSource.View;
            _categoryLookup = new Dictionary<string, CategoryOption>(StringComparer.OrdinalIgnoreCase);

            PriorityOptions = new List<PriorityOption>
            {
                new PriorityOption((int)Microsoft.Office.Interop.Outlook.OlImportance.olImportanceLow, "Low"),
                new PriorityOption((int)Microsoft.Office.Interop.Outlook.OlImportance.olImportanceNormal, "Medium"),
                new PriorityOption((int)Microsoft.Office.Interop.Outlook.OlImportance.olImportanceHigh, "High")
            };

            IntensityOptions = new List<IntensityOption>
            {
                new IntensityOption(0, "Low"),
                new IntensityOption(1, "Medium"),
                new IntensityOption(2, "High")
            };

            ActionOptions = CreateActionOptions();

            // Any change to Groups re-hooks bands and queues a single layout pass.
            Groups.CollectionChanged += (s, e) => { HookGroupsForLayout(); MarkLayoutStale(); };
            // Any change to the list schedules a recount of new mail per task, coalesced to one
            // pass.
            _allSuggestions.CollectionChanged += (s, e) =>
            {
                ScheduleNewMailCounts();
            };

            // The training check runs before the handlers are attached. A status it raises
            // synchronously is not seen here, and the notice is read directly a few lines below.
            _planner.TriggerSweepTrainingCheck();
            _planner.ArchiveTrainingStatusChanged += Planner_ArchiveTrainingStatusChanged;
            _planner.ArchiveTrainingProgress += Planner_ArchiveTrainingProgress;
            _planner.SweepModelUpdated += Planner_SweepModelUpdated;
            _planner.CategoriesRefreshed += Planner_CategoriesRefreshed;

            // Offline there is no watcher, so arrivals and reconcile never run.
            if (!_planner.IsOffline)
            {
                // The watcher needs the live Outlook application, so it exists only online.
                _watcher = new InboxWatcher(OutlookApplicationContext.GetApplication());
                _watcher.Arrived += Watcher_Arrived;
            }

            RefreshArchiveTrainingNotice();

            // Display names are resolved after the planner is wired, since the account lookup asks
            // it.
            InitializeContextDetails();

            RebuildCategoryOptions();

            UpdateTaskCreationSummary();
        }

        /// <summary>
        /// Points the view at another folder without rebuilding it.
        /// </summary>
        public void SetTargetFolder(string folderEntryId, string storeId)
        {
            // An empty folder id is rejected. Every other method treats an empty folder id as "no
            // folder".
            if (string.IsNullOrEmpty(folderEntryId)) throw new ArgumentNullException(nameof(folderEntryId));
            // A null store and an empty store are treated as the same, so re-pointing at the
            // current folder does not discard the rows.
            if (string.Equals(_folderEntryId, folderEntryId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_storeId ?? string.Empty, storeId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _folderEntryId = folderEntryId;
            _storeId = storeId;
            // Every in-flight load, ingest and reconcile compares against this after its await,
            // and gives up when it has moved.
            _folderGeneration++;

            // The load in flight is cancelled before its rows can be merged into the new folder.
            _loadCancellation?.Cancel();

            // A folder switch between two quick beats leaves the watcher nothing it has seen to compare
            // against, so reconcile would call every surviving row departed and the new folder's mail
            // would be left un-rowed until something new arrived. Drop the queue with the directory.
            _watcher?.Unwatch();

            // Rows keep an EntryId, not an Id, so a switch between two beats that carry the same offset is
            // invisible at the keyed level; a reconcile's snapshot taken before the switch can then be
            // applied to the new folder and delete rows that mailbox never owned.
            _allSuggestions.Clear();
            // The tracker starts with an empty baseline, so nothing is reported departed until the
            // new folder's load sets one.
            _arrivals.Reset(new Dictionary<string, DateTime>(System.StringComparer.OrdinalIgnoreCase));
            _arrivalsHeldBack.Clear();
            _arrivalsExaminedWhileFull.Clear();
            _decisions.Clear();
            // With no rows, RebuildGroups adds no bands, which collapses the list until the load
            // fills it.
            RebuildGroups();

            InitializeContextDetails();
            // Categories are reloaded for the new store.
            RebuildCategoryOptions();
        }

        private bool IsWatcherOnQueue
        {
            get
            {
                // True only while the watcher is on exactly this folder and store. Reconcile and
                // the backlog count rely on it before trusting the watcher's reading.
                return _watcher != null && _watcher.IsWatching &&
                       string.Equals(_watcher.FolderEntryId ?? string.Empty, _folderEntryId ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(_watcher.StoreId ?? string.Empty, _storeId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The one expanded band, or none.
        /// </summary>
        public TriageGroupViewModel OpenGroup { get; private set; }

        /// <summary>
        /// Follows OpenGroup and is announced with it.
        /// </summary>
        public bool HasOpenGroup => OpenGroup != null;

        /// <summary>
        /// True when a band is open but has nothing in it - the list's prompt that there is nothing
        /// here. False when no band is open at all, so the same sentence serves both cases.
        /// </summary>
        public bool IsOpenGroupEmpty => OpenGroup != null && !OpenGroup.HasRows;

        /// <summary>
        /// Each band is hooked once. Bands no longer in Groups are unhooked so a replaced band
        /// stops raising layout work.
        /// </summary>
        private void HookGroupsForLayout()
        {
            foreach (TriageGroupViewModel group in Groups)
            {
                if (group != null && _layoutHooked.Add(group))
                {
                    group.Rows.CollectionChanged += Layout_GroupRowsChanged;
                    group.PropertyChanged += Layout_GroupPropertyChanged;
                }
            }

            // The list is copied first, because the loop removes from the set it walks.
            foreach (TriageGroupViewModel group in _layoutHooked.Where(g => !Groups.Contains(g)).ToList())
            {
                group.Rows.CollectionChanged -= Layout_GroupRowsChanged;
                group.PropertyChanged -= Layout_GroupPropertyChanged;
                _layoutHooked.Remove(group);
            }
        }

        private void Layout_GroupRowsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A row added to an open band leaves it empty-looking until notified, which ItemCount does
            // not track.
            if (ReferenceEquals(sender, OpenGroup?.Rows))
            {
                OnPropertyChanged(nameof(IsOpenGroupEmpty));
            }

            // An empty band hiding or appearing changes which bands sit on either side of the open one.
            if (sender is System.Collections.ICollection c && c.Count <= 1)
            {
                MarkLayoutStale();
            }
        }

        private void Layout_GroupPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only expansion changes move bands around the open one.
            if (e.PropertyName == nameof(TriageGroupViewModel.IsExpanded))
            {
                MarkLayoutStale();
            }
        }

        /// <summary>
        /// Recomputing the partition on every toggle and row move would put raw ObservableCollection
        /// churn into the ListBoxes, so a burst of changes collapses into one rebuild.
        /// </summary>
        private void MarkLayoutStale()
        {
            // Later calls before the posted rebuild runs are dropped. One Background pass covers
            // the whole burst.
            if (_layoutStale) return;
            _layoutStale = true;
            // Background priority lets a burst of changes finish before the layout pass runs.
            _dispatcher.BeginInvoke(new Action(RebuildLayout), System.Windows.Threading.DispatcherPriority.Background);
        }
        private bool _layoutStale;

        private void RebuildLayout()
        {
            // The flag is cleared first, so a change raised during this rebuild schedules another
            // one.
            _layoutStale = false;

            // Bands with rows come first, then empty ones, each keeping its order from Groups.
            var ordered = Groups.Where(g => g != null && g.HasRows).Concat(Groups.Where(g => g != null && !g.HasRows)).ToList();

            // Only the band nearest the rail confirms a miss, so a prompt deeper in is ambiguous.
            var firstEmpty = ordered.FirstOrDefault(g => !g.HasRows);
            foreach (var group in ordered)
            {
                group.IsFirstEmpty = ReferenceEquals(group, firstEmpty);
            }

            var expanded = ordered.FirstOrDefault(g => g.IsExpanded);
            // With no open band the pivot is past the end, so every band is listed above and none
            // below.
            int pivot = expanded == null ? ordered.Count : ordered.IndexOf(expanded);

            var above = ordered.Take(pivot).ToList();
            // With no open band nothing is listed below.
            var below = expanded == null ? new List<TriageGroupViewModel>() : ordered.Skip(pivot + 1).ToList();

            // The notifications fire only when the open band changed.
            if (!ReferenceEquals(OpenGroup, expanded))
            {
                OpenGroup = expanded;
                OnPropertyChanged(nameof(OpenGroup));
                OnPropertyChanged(nameof(HasOpenGroup));
            }

            // Notifications fire only when membership changed, so the bound lists are not reset
            // while the rail stays put.
            if (!above.SequenceEqual(GroupsAbove))
            {
                GroupsAbove = above;
                OnPropertyChanged(nameof(GroupsAbove));
            }

            if (!below.SequenceEqual(GroupsBelow))
            {
                GroupsBelow = below;
                OnPropertyChanged(nameof(GroupsBelow));
            }

            // Always announced, because the open band's rows may have changed even if the band did
            // not.
            OnPropertyChanged(nameof(IsOpenGroupEmpty));
        }

        /// <summary>
        /// Opens a band and folds the other down. Closing the open band leaves nothing open, which is
        /// the state the view starts in rather than a band that cannot be reopened.
        /// </summary>
        internal void ToggleBand(TriageGroupViewModel group)
        {
            // A null band, or one not in Groups, is ignored.
            if (group == null || !Groups.Contains(group)) return;

            // This is read before the other bands are closed. Clicking the open band closes it.
            bool opening = !group.IsExpanded;

            // Set directly rather than toggled: Expander's own header toggle could otherwise leave two
            // bands open at once, which the exclusivity below exists to prevent.
            foreach (var g in Groups)
            {
                // Closing the other bands before opening this one keeps exactly one band open.
                if (!ReferenceEquals(g, group)) g.IsExpanded = false;
            }

            // The band is opened, or closed, after the others.
            group.IsExpanded = opening;

            // An active row that still sits in the toggled band stays active. Otherwise opening
            // moves to the band's first row, and closing clears the active row.
            if (ActiveRow == null || !group.Rows.Contains(ActiveRow))
            {
                SetActiveRow(opening ? group.Rows.FirstOrDefault() : null);
            }
        }
        internal ObservableCollection<SweepSuggestionViewModel> Suggestions => _allSuggestions;

        /// <summary>
        /// Sorts the rows into the action bands. Built in the one order they are shown and never
        /// re-sorted, so a row keeps its place while it stays open and switches bands only when asked.
        /// </summary>
        internal void RebuildGroups()
        {
            // Only the title of the first open band is kept. Titles are compared ordinally to
            // reopen it in the new set.
            var expanded = Groups.Where(g => g.IsExpanded).Select(g => g.Title).ToList();
            // This is computed before Groups is cleared. A rebuild after an empty screen opens the
            // first band with rows.
            bool wasEmpty = !Groups.Any(g => g.HasRows);

            var groups = new[]
            {
                new TriageGroupViewModel("Becomes a task", TriageGlyphs.Flag, SweepAction.Task, null),
                NewThreadBand(SweepThreadKind.OnYourTask),
                NewThreadBand(SweepThreadKind.FiledUnder),
                new TriageGroupViewModel("Link", TriageGlyphs.Link, SweepAction.Link, null),
                new TriageGroupViewModel("Archive", TriageGlyphs.Archive, SweepAction.Archive, null),
                new TriageGroupViewModel("Complete", TriageGlyphs.Complete, SweepAction.Complete, null),
                new TriageGroupViewModel("Delete", TriageGlyphs.Delete, SweepAction.Delete, null)
            };

            // Rows are walked in list order, so each band keeps the list's order.
            foreach (var row in _allSuggestions)
            {
                var suggestion = row?.Suggestion;
                // Decided rows are left out of every band and shown only in DecidedRows.
                if (suggestion == null || _decisions.IsDecided(suggestion.EntryId)) continue;

                // Thread work is sorted by what the row is about, not by what would be done with it:
                // "Delete" is rarely the decision for either kind, and the tab asked about is discarded
                // rather than deleted.
                if (suggestion.ThreadKind != SweepThreadKind.Unknown)
                {
                    // There is exactly one band per thread kind, so First cannot fail for
                    // OnYourTask or FiledUnder.
                    groups.First(g => g.ThreadKind == suggestion.ThreadKind).Rows.Add(row);
                    continue;
                }

                // An action with no band of its own falls back to the Task band.
                var action = BandActionFor(TriageGrouping.GroupFor(suggestion));
                groups.First(g => !g.IsThreadBand && g.Action == action).Rows.Add(row);
            }

            // Groups is refilled wholesale, which triggers a single layout pass.
            Groups.Clear();
            bool anyRows = groups.Any(g => g.HasRows);
            // Null when no band was open.
            string reopen = expanded.FirstOrDefault();

            // With no rows anywhere no band is added. Otherwise an empty thread band is left out,
            // and the action bands stay even when empty.
            foreach (var group in groups.Where(g => anyRows && (g.HasRows || !g.IsThreadBand)))
            {
                // Hints are built once, after the rows are placed.
                group.Hint = BuildGroupHint(group);
                // The band reopens only if its title matches exactly.
                group.IsExpanded = string.Equals(group.Title, reopen, StringComparison.Ordinal);
                Groups.Add(group);
            }

            // If nothing was open a cleared inbox buries the bands entirely.
            if (wasEmpty && !Groups.Any(g => g.IsExpanded))
            {
                var firstWithRows = Groups.FirstOrDefault(g => g.HasRows);
                // Opens the first band with rows when none was open before.
                if (firstWithRows != null) firstWithRows.IsExpanded = true;
            }

            foreach (var group in Groups)
            {
                // New counts are taken after bands are filled, counting only the rows marked new.
                group.NewCount = group.Rows.Count(r => r != null && r.IsNew);
            }

            // An active row that is no longer in any band is cleared, which also ends its timing.
            if (ActiveRow != null && !Groups.Any(g => g.Rows.Contains(ActiveRow)))
            {
                SetActiveRow(null);
            }

            // DecidedRows is rebuilt from the ledger every time the bands are.
            RebuildDecidedRows();
            // Everything derived from band counts is announced after the rebuild.
            AnnounceBandCounts();
        }

        private void RebuildDecidedRows()
        {
            // Rebuilt from scratch every time.
            DecidedRows.Clear();

            // When two rows share an EntryId, the first in the list stands for it.
            var byId = _allSuggestions
                .Where(r => r?.Suggestion != null)
                .GroupBy(r => r.Suggestion.EntryId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var ordered = new List<SweepSuggestionViewModel>();
            // Newest decisions come first. The stable OrderBy below keeps that order within each
            // action.
            foreach (string id in _decisions.DecidedInOrder.Reverse())
            {
                // Decisions whose rows have gone are skipped.
                if (byId.TryGetValue(id, out var row)) ordered.Add(row);
            }

            // Sorted by band order, with the newest-first order kept within each band.
            foreach (var row in ordered.OrderBy(r => BandOrder(r.SelectedAction)))
            {
                DecidedRows.Add(row);
            }
        }

        private static int BandOrder(SweepAction action)
        {
            switch (action)
            {
                case SweepAction.Task: return 0;
                // The same band order is used for the decided list and for insertion.
                case SweepAction.BackToMe: return 1;
                case SweepAction.CompleteTask: return 2;
                case SweepAction.Link: return 3;
                case SweepAction.Archive: return 4;
                case SweepAction.Complete: return 5;
                case SweepAction.CreateStickyNote: return 6;
                case SweepAction.Delete: return 7;
                case SweepAction.Continue: return 8;
                // Actions not listed sort after the rest.
                default: return 9;
            }
        }

        /// <summary>
        /// Another Smart Sweep screen has seen these rows, so they stop wearing their new-arrival mark.
        /// Without this a row keeps the badge until a send reorders the action bands, and leaving via
        /// another screen's header never lowers the navigation badge either.
        /// </summary>
        internal void MarkAllSeen()
        {
            bool any = false;

            foreach (var row in _allSuggestions)
            {
                // Rows already seen, and null rows, are skipped.
                if (row == null || !row.IsNew) continue;
                row.IsNew = false;
                any = true;
            }

            // Band counts are zeroed only when some row changed.
            if (!any) return;

            foreach (var group in Groups)
            {
                // Every band is zeroed, because no row is still new.
                group.NewCount = 0;
            }
        }

        private void AdoptRetiredAction(SweepSuggestionViewModel row)
        {
            var suggestion = row?.Suggestion;
            if (suggestion == null || suggestion.ThreadKind != SweepThreadKind.Unknown) return;
            // Rows that already have an action with a band keep it. Only other actions are turned
            // into Task, and only where Task is allowed.
            if (Array.IndexOf(BandActions, row.SelectedAction) >= 0) return;

            // A row that cannot become a task keeps its action, and stays in the Task band through
            // BandActionFor.
            if (!suggestion.AllowedActions.Contains(SweepAction.Task))
            {
                return;
            }

            // The flag stops OnSuggestionChanged from counting this change as one the user made.
            _adoptingRow = true;
            try
            {
                // The suggestion is changed too, so the default it keeps matches the row's action.
                suggestion.SuggestedAction = SweepAction.Task;
                row.SelectedAction = SweepAction.Task;
            }
            finally
            {
                // The flag is cleared even if the setter throws.
                _adoptingRow = false;
            }
        }

        private bool _adoptingRow;

        private bool _newMailCountsScheduled;

        private void ScheduleNewMailCounts()
        {
            if (_newMailCountsScheduled) return;
            _newMailCountsScheduled = true;
            // Many collection changes in one burst publish the counts once, at Background
            // priority.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                _newMailCountsScheduled = false;
                PublishNewMailCounts();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void PublishNewMailCounts()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in _allSuggestions)
            {
                var suggestion = row?.Suggestion;
                if (suggestion == null) continue;

                // Counts are keyed by the task a thread row belongs to. Rows for the same task add
                // their message counts together.
                string taskId = suggestion.ThreadKind == SweepThreadKind.OnYourTask ? suggestion.PrincipalFlag?.EntryId
                             : suggestion.ThreadKind == SweepThreadKind.FiledUnder ? suggestion.LinkTaskId
                             : null;

                // Rows that are not thread rows, and thread rows with no task id, are left out.
                if (string.IsNullOrEmpty(taskId)) continue;

                // A missing key reads as zero.
                counts.TryGetValue(taskId, out int current);
                counts[taskId] = current + row.MessageCount;
            }

            // The whole map is replaced, so a task with no rows left drops out of the counts.
            TaskNewMail.Instance.Replace(counts);
        }
        private static SweepAction BandActionFor(SweepAction action)
        {
            // Actions without a band map to Task.
            return Array.IndexOf(BandActions, action) >= 0 ? action : SweepAction.Task;
        }

        private static readonly SweepAction[] BandActions =
        {
            SweepAction.Task,
            SweepAction.Link,
            SweepAction.Archive,
            SweepAction.Complete,
            SweepAction.Delete
        };

        private static TriageGroupViewModel NewThreadBand(SweepThreadKind kind)
        {
            if (kind != SweepThreadKind.OnYourTask)
            {
                // Filing is a disposition, reachable from the action bar without moving the row for
                // people who do not want to watch groups reorder under them.
                return new TriageGroupViewModel("Filed under your tasks", TriageGlyphs.Link, SweepAction.Archive, kind);
            }

            return new TriageGroupViewModel("Updates on your tasks", TriageGlyphs.ThreadTask, SweepAction.Archive, kind);
        }

        /// <summary>
        /// The order bands are displayed in, so a band a row just joined is inserted where it belongs
        /// rather than appended with the date-sorted rows.
        /// </summary>
        private static int BandPosition(TriageGroupViewModel group)
        {
            // Null bands come first.
            if (group == null) return -1;
            if (group.ThreadKind == SweepThreadKind.OnYourTask) return 1;
            if (group.ThreadKind == SweepThreadKind.FiledUnder) return 2;
            // A band with no action sorts last.
            if (!group.Action.HasValue) return int.MaxValue;

            int i = Array.IndexOf(BandActions, group.Action.Value);
            // Task is position 0 and the thread bands are 1 and 2, so Link becomes 3, Archive 4,
            // Complete 5 and Delete 6.
            return i < 0 ? int.MaxValue : (i == 0 ? 0 : i + 2);
        }

        private static TriageGroupViewModel NewBand(SweepAction action)
        {
            switch (action)
            {
                case SweepAction.Task: return new TriageGroupViewModel("Becomes a task", TriageGlyphs.Flag, action, null);
                case SweepAction.Link: return new TriageGroupViewModel("Link", TriageGlyphs.Link, action, null);
                case SweepAction.Archive: return new TriageGroupViewModel("Archive", TriageGlyphs.Archive, action, null);
                case SweepAction.Complete: return new TriageGroupViewModel("Complete", TriageGlyphs.Complete, action, null);
                case SweepAction.Delete: return new TriageGroupViewModel("Delete", TriageGlyphs.Delete, action, null);

                // Not a band the screen offers to leave. Anything else comes from a catalogue this
                // screen did not start against; a band that gathers nothing is a row no button resolves.
                default: return new TriageGroupViewModel("Becomes a task", TriageGlyphs.Flag, SweepAction.Task, null);
            }
        }

        private void RemoveRowFromBands(SweepSuggestionViewModel row)
        {
            if (row == null) return;

            // Only the first band holding the row is changed.
            var band = Groups.FirstOrDefault(g => g.Rows.Contains(row));
            if (band == null) return;

            band.Rows.Remove(row);

            // A thread band belongs only to the work that produced it; a caught band always belongs.
            if (!band.HasRows && band.IsThreadBand)
            {
                // An emptied thread band is removed. An empty action band stays, so it can still
                // take rows.
                Groups.Remove(band);
                return;
            }

            band.Hint = BuildGroupHint(band);
            // The count of new rows is taken again after the removal.
            band.NewCount = band.Rows.Count(r => r != null && r.IsNew);
        }

        private void MoveRowToBand(SweepSuggestionViewModel row, SweepAction action)
        {
            // Rows with no suggestion never move.
            if (row?.Suggestion == null) return;

            var band = Groups.FirstOrDefault(g => g.Rows.Contains(row));

            // Thread work has its own bands; a caught row cannot join them.
            if (band != null && band.IsThreadBand) return;

            action = BandActionFor(action);
            // Nothing moves when the row is already in the band for this action.
            if (band != null && band.Action == action) return;

            RemoveRowFromBands(row);

            // Only action bands are looked at, so a thread band of the same action is never
            // chosen.
            var target = Groups.FirstOrDefault(g => !g.IsThreadBand && g.Action == action);
            if (target == null)
            {
                target = NewBand(action);
                // A band created by a move starts closed.
                target.IsExpanded = false;

                // The order the headers are shown in, so a band that first took a row appears between
                // the bands around it rather than after the caught ones.
                int key = BandPosition(target);
                int at = Groups.Count;
                // The new band goes before the first band with a later position, or at the end.
                for (int i = 0; i < Groups.Count; i++)
                {
                    if (BandPosition(Groups[i]) > key) { at = i; break; }
                }

                Groups.Insert(at, target);
            }

            // Followed by date: generated order while it grows, received order thereafter.
            int index = _allSuggestions.IndexOf(row);
            // Defaults to the end when no later row is found.
            int pos = target.Rows.Count;
            for (int i = 0; i < target.Rows.Count; i++)
            {
                if (_allSuggestions.IndexOf(target.Rows[i]) > index) { pos = i; break; }
            }

            // The row is inserted at the slot found above.
            target.Rows.Insert(pos, row);
            target.Hint = BuildGroupHint(target);
            // The target's new count includes the row that just joined.
            target.NewCount = target.Rows.Count(r => r != null && r.IsNew);

            // Leaving a band must not leave it open and empty: that would bury the band the row went to.
            if (band != null && !band.HasRows && band.IsExpanded && Groups.Contains(band))
            {
                // Only a band that is open and empty is closed.
                band.IsExpanded = false;
            }
        }

        private void InsertDecidedRow(SweepSuggestionViewModel row)
        {
            // A row already listed is not added twice.
            if (row == null || DecidedRows.Contains(row)) return;

            // Follows the decision order, which is also the receive-date order of a live sweep.
            int order = BandOrder(row.SelectedAction);
            // Defaults to the end when no later band is found.
            int at = DecidedRows.Count;
            for (int i = 0; i < DecidedRows.Count; i++)
            {
                // The row goes before the first decided row of the same or a later band, so within
                // a band the newest decision comes first.
                if (BandOrder(DecidedRows[i].SelectedAction) >= order) { at = i; break; }
            }

            DecidedRows.Insert(at, row);
        }

        private void AnnounceBandCounts()
        {
            OnPropertyChanged(nameof(SweepSummaryText));
            OnPropertyChanged(nameof(SweepButtonText));
            OnPropertyChanged(nameof(PendingCount));
            OnPropertyChanged(nameof(HasPending));
            OnPropertyChanged(nameof(CanApply));
            OnPropertyChanged(nameof(DisruptionCount));
            OnPropertyChanged(nameof(HasDisruption));
            OnPropertyChanged(nameof(HasGroups));
            OnPropertyChanged(nameof(GroupsVisibility));
            OnPropertyChanged(nameof(DecidedVisibility));
            OnPropertyChanged(nameof(EmptyVisibility));
        }

        private static string BuildGroupHint(TriageGroupViewModel group)
        {
            // Only the Task band carries a hint.
            if (group.Action != SweepAction.Task) return null;

            // Only the Task band gets a hint, and none when its total is zero or less.
            int minutes = group.Rows.Sum(r => r?.DurationMinutes ?? 0);
            // For example, 95 minutes of task work gives "1 hr 35 mins of new work".
            return minutes <= 0 ? null : FormatDuration(minutes) + " of new work";
        }

        public bool HasGroups => Groups.Any(g => g.HasRows);

        /// <summary>
        /// Collapsed when every band is empty.
        /// </summary>
        public Visibility GroupsVisibility => HasGroups ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Shown whenever the ledger holds a decision.
        /// </summary>
        public Visibility DecidedVisibility => _decisions.HasDecisions ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The empty state needs a finished load, no rows in bands and no decisions.
        /// </summary>
        public Visibility EmptyVisibility { get { return HasLoaded && !HasGroups && !_decisions.HasDecisions ? Visibility.Visible : Visibility.Collapsed; } }

        /// <summary>
        /// Drops a previous sweep's outcome for a load that finds work, so a later refresh that does
        /// not judge it cannot leave the screen declaring itself done.
        /// </summary>
        internal void ClearApplyOutcome()
        {
            // Nothing is notified when the texts are already the defaults.
            if (EmptyHeadlineText == DefaultEmptyHeadline && EmptySummaryText == DefaultEmptySummary)
            {
                return;
            }

            EmptyHeadlineText = DefaultEmptyHeadline;
            EmptySummaryText = DefaultEmptySummary;
            OnPropertyChanged(nameof(EmptyHeadlineText));
            OnPropertyChanged(nameof(EmptySummaryText));
        }

        public TriageAccountViewModel SelectedAccount
        {
            get => _selectedAccount;
            set { if (!ReferenceEquals(_selectedAccount, value)) { _selectedAccount = value; OnPropertyChanged(nameof(SelectedAccount)); } }
        }

        /// <summary>
        /// Accounts whose inbox could not be read are left out of the total.
        /// </summary>
        public int TotalWaiting => Accounts.Sum(a => a.Count > 0 ? a.Count : 0);

        internal async Task RefreshAccountCountsAsync()
        {
            IReadOnlyList<PlannerAccountInfo> accounts;
            try { accounts = _planner?.GetConfiguredAccounts() ?? Array.Empty<PlannerAccountInfo>(); }
            catch (Exception ex) { Logger.LogError("Triage: failed to list accounts for the tab badge.", ex); return; }

            string currentFolder = _folderEntryId;

            // The folder the screen is reading already has an exact figure, and recounting it is slower than the change that stales it.
            int? queueCount = HasLoadedCurrentFolder ? PendingCount : (int?)null;

            // Folders are counted on the thread pool. The Accounts collection is updated after the
            // await, back on the caller's context.
            var counted = await Task.Run(() =>
            {
                var app = OutlookApplicationContext.GetApplication();
                var list = new List<Tuple<string, string, int>>();
                foreach (var account in accounts)
                {
                    if (string.IsNullOrEmpty(account?.EntryId)) continue;

                    var inbox = _planner?.GetInboxFolder(account.EntryId);
                    if (!inbox.HasValue || string.IsNullOrEmpty(inbox.Value.Item1))
                    {
                        // -1 marks an account whose inbox could not be found. TotalWaiting skips
                        // any count below zero.
                        list.Add(Tuple.Create(account.EntryId, account.DisplayName, -1));
                        continue;
                    }

                    // Only the inbox the screen is reading uses the loaded figure. Every other
                    // inbox is counted from the folder.
                    int count = string.Equals(inbox.Value.Item1, currentFolder, StringComparison.OrdinalIgnoreCase) && queueCount.HasValue
                        ? queueCount.Value
                        : CountFolder(app, inbox.Value.Item1, inbox.Value.Item2);

                    list.Add(Tuple.Create(account.EntryId, account.DisplayName, count));
                }
                return list;
            });

            // The list is cleared and rebuilt, so the selection is chosen again below.
            Accounts.Clear();
            foreach (var c in counted)
            {
                // Whether an account is the current one is looked up again after the await.
                // ShowsQueue holds only when the loaded queue supplied the figure.
                var inbox = SafeInbox(c.Item1);
                bool isCurrent = inbox.HasValue && string.Equals(inbox.Value.Item1, currentFolder, StringComparison.OrdinalIgnoreCase);
                Accounts.Add(new TriageAccountViewModel(c.Item1, c.Item2) { Count = c.Item3, IsCurrent = isCurrent, ShowsQueue = isCurrent && queueCount.HasValue });
            }

            // No account is selected when none is the current one.
            SelectedAccount = Accounts.FirstOrDefault(a => a.IsCurrent);

            OnPropertyChanged(nameof(Accounts));
            OnPropertyChanged(nameof(TotalWaiting));
            WaitingChanged?.Invoke(this, TotalWaiting);
        }

        private int CountFolder(Microsoft.Office.Interop.Outlook.Application app, string folderEntryId, string storeId)
        {
            // Offline, the count comes from the offline inbox, or -1 when there is none.
            if (_planner.IsOffline) return _planner.OfflineInbox?.Count(storeId) ?? -1;

            // Read the items in batches rather than as one tabular listing, so switching account doesn't fail with "the selection is too large".
            return InboxWatcher.CountFolderItems(app, folderEntryId, storeId);
        }

        private (string, string)? SafeInbox(string accountEntryId)
        {
            try { return _planner?.GetInboxFolder(accountEntryId); }
            catch { return null; }
        }

        public event EventHandler<int> WaitingChanged;
        /// <summary>
        /// Taken from the ledger, so rows that have been applied no longer count.
        /// </summary>
        public int DecidedCount => _decisions.DecidedCount;

        public bool HasDecisions => _decisions.HasDecisions;

        /// <summary>
        /// Only decided rows whose action is not None are counted as things that can be written.
        /// </summary>
        public int ApplyableCount => _allSuggestions.Count(vm => vm?.Suggestion != null && _decisions.IsDecided(vm.Suggestion.EntryId) && vm.Suggestion.EffectiveAction != SweepAction.None);

        /// <summary>
        /// Apply stays off while a load runs, even with rows pending.
        /// </summary>
        public bool CanApply => !_isLoadingSuggestions && PendingCount > 0;

        public bool HasPending => PendingCount > 0;

        /// <summary>
        /// Rows with a meeting that begins today, nearest first. Excludes decided rows: they are
        /// already keeping their slot and are filed without being shown.
        /// </summary>
        private IEnumerable<SweepSuggestionViewModel> DisruptingRows =>
            _allSuggestions.Where(r => r?.Suggestion != null && r.Suggestion.DisruptsToday && !_decisions.IsDecided(r.Suggestion.EntryId))
                .OrderBy(r => r.Suggestion.MeetingStart ?? DateTime.MaxValue);

        /// <summary>
        /// Each read re-runs the filter.
        /// </summary>
        public int DisruptionCount => DisruptingRows.Count();

        public bool HasDisruption => DisruptionCount > 0;

        internal bool CanMoveTo(SweepSuggestionViewModel row, TriageGroupViewModel band)
        {
            // A thread band, a band with no action, a thread row or the row's own band is never a
            // drop target.
            if (row?.Suggestion == null || band == null || band.IsThreadBand || !band.Action.HasValue) return false;
            if (row.Suggestion.ThreadKind != SweepThreadKind.Unknown) return false;
            if (band.Rows.Contains(row)) return false;

            return row.Suggestion.AllowedActions.Contains(band.Action.Value);
        }

        /// <summary>
        /// Marks which bands a dragged row could land in, and flags the ones it plainly cannot, so the
        /// sweeper sees the answer while the mouse is down rather than after it is let go.
        /// </summary>
        internal void BeginRowDrag(SweepSuggestionViewModel row)
        {
            foreach (var group in Groups)
            {
                bool allowed = CanMoveTo(row, group);
                group.IsDropTarget = allowed;
                // The row's own band is marked neither allowed nor blocked.
                group.IsDropBlocked = !allowed && !group.Rows.Contains(row);
                group.IsDropHover = false;
            }
        }

        internal void EndRowDrag()
        {
            foreach (var group in Groups)
            {
                group.IsDropTarget = false;
                group.IsDropBlocked = false;
                group.IsDropHover = false;
            }
        }

        /// <summary>
        /// Moves a row to the action it is filed under, leaving its place as the open row intact.
        /// </summary>
        internal bool MoveRow(SweepSuggestionViewModel row, SweepAction action)
        {
            // Decided rows cannot be moved.
            if (row?.Suggestion == null || _decisions.IsDecided(row.Suggestion.EntryId)) return false;

            // The move is refused when no band for the action exists yet, because CanMoveTo
            // rejects a null band.
            var band = Groups.FirstOrDefault(g => !g.IsThreadBand && g.Action == BandActionFor(action));
            if (!CanMoveTo(row, band)) return false;

            // Queued the same way a row's own dropdown queues one, so a link still picks its target at
            // apply time and a cancelled apply leaves it where it was.
            var current = Groups.FirstOrDefault(g => g.Rows.Contains(row));
            int originalIndex = current?.Rows.IndexOf(row) ?? -1;

            // A link needs a target picked before it can be worked, so the move waits for one.
            if (action == SweepAction.Link)
            {
                // Link goes through the action option, where a target may be chosen. If that
                // leaves the action unchanged, the row stays put.
                row.SelectedActionOption = ResolveActionOption(SweepAction.Link, null);
                if (row.SelectedAction != SweepAction.Link) return false;
            }
            else
            {
                row.SelectedAction = action;
            }

            // A setter that refused the action leaves the row where it was.
            if (row.SelectedAction != action) return false;

            // The band move happens after the action is set, so the band is chosen from the
            // confirmed action.
            MoveRowToBand(row, action);

            // Updates the hint of the band it left, which is otherwise only rebuilt when the whole
            // view is.
            if (current != null) current.Hint = BuildGroupHint(current);

            // Counts are announced without a full rebuild, so rows keep their order in the bands.
            AnnounceBandCounts();
            UpdateTaskCreationSummary();

            // The open row moves to whatever row now holds its old index in the band it left,
            // clamped to the last row, so the keyboard stays in that band.
            if (ReferenceEquals(ActiveRow, row) && current != null && current.IsExpanded)
            {
                SetActiveRow(current.Rows.Count > 0
                    ? current.Rows[Math.Min(Math.Max(originalIndex, 0), current.Rows.Count - 1)]
                    : null);
            }

            return true;
        }

        /// <summary>
        /// Files the active row under a band by one keystroke. Returns false when the row cannot
        /// take that action, so nothing changes and the key is not consumed.
        /// </summary>
        internal bool RecategoriseActive(SweepAction action)
        {
            var row = ActiveRow;
            if (row?.Suggestion == null) return false;

            if (row.Suggestion.ThreadKind == SweepThreadKind.Unknown)
            {
                return MoveRow(row, action);
            }

            // Thread work cannot be done or deleted, so a finishing key completes the task itself.
            if (action == SweepAction.Complete && row.Suggestion.ThreadKind == SweepThreadKind.OnYourTask)
            {
                action = SweepAction.CompleteTask;
            }

            if (!row.Suggestion.AllowedActions.Contains(action)) return false;

            // The thread row keeps its band, so only the counts are announced.
            row.SelectedAction = action;
            AnnounceBandCounts();
            return true;
        }

        internal void RevealFirstDisruption()
        {
            var row = DisruptingRows.FirstOrDefault();
            if (row?.Suggestion != null) RevealRow(row.Suggestion.EntryId);
        }

        private TriageDisruption BuildDisruption()
        {
            // The full list is built first so that the count and the earliest meeting cover new
            // and already-announced rows alike.
            var rows = DisruptingRows.ToList();
            // Only meetings not yet announced count as new. With none, nothing is raised even if
            // meetings are present.
            var fresh = rows.Where(r => !_announcedDisruptions.Contains(r.Suggestion.EntryId)).ToList();
            if (fresh.Count == 0) return null;

            foreach (var r in fresh) _announcedDisruptions.Add(r.Suggestion.EntryId);

            // The headline names the earliest meeting of all that are waiting, not only the new
            // ones.
            var first = rows[0].Suggestion;
            // With no start time the text reads "today". A time shows as 24-hour HH:mm, for
            // example 09:30.
            string when = first.MeetingStart.HasValue ? first.MeetingStart.Value.ToString("HH:mm") : "today";

            string headline = rows.Count == 1
                ? "Meeting today at " + when
                : string.Format("{0} meetings today need an answer", rows.Count);

            string detail = rows.Count == 1
                ? first.Subject + " — this changes today's plan."
                : "Earliest is " + when + ": " + first.Subject + ". This changes today's plan.";

            return new TriageDisruption(rows.Count, first.EntryId, headline, detail);
        }

        private void RevealRow(string entryId)
        {
            foreach (var group in Groups)
            {
                var row = group.Rows.FirstOrDefault(r => r?.Suggestion != null &&
                    string.Equals(r.Suggestion.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
                if (row == null) continue;

                // A closed band is opened through ToggleBand, which closes the other bands first.
                if (!group.IsExpanded) ToggleBand(group);
                SetActiveRow(row);
                return;
            }
        }

        /// <summary>
        /// The rows in the one open band, in order - what the list holds and what the keys step
        /// through.
        /// </summary>
        private List<SweepSuggestionViewModel> VisibleRows
        {
            get
            {
                // Only open bands contribute rows, in Groups order. With no band open the list is
                // empty.
                return Groups.Where(g => g.IsExpanded)
                             .SelectMany(g => g.Rows)
                             .Where(r => r != null)
                             .ToList();
            }
        }

        /// <summary>
        /// The row the action pane is working on. The screen keeps a row open while its band lists
        /// rows, and clears it only when there is nothing left to open.
        /// </summary>
        public SweepSuggestionViewModel ActiveRow { get; private set; }

        /// <summary>
        /// The visible row below the active one, for the pane's one-line preview of what comes next.
        /// Null when the open row is last.
        /// </summary>
        internal SweepSuggestionViewModel RowAfterActive()
        {
            if (ActiveRow == null) return null;
            // Recomputed on every call, since the bands may have changed.
            var rows = VisibleRows;
            int index = rows.IndexOf(ActiveRow);
            // Null when the active row is not in the open band.
            return index >= 0 && index + 1 < rows.Count ? rows[index + 1] : null;
        }

        /// <summary>
        /// Moves the open row by one, stopping at the ends. False when it did not move, so the
        /// keyboard can decline rather than silently acting on a row that is already there.
        /// </summary>
        internal bool MoveActive(int delta)
        {
            var rows = VisibleRows;
            // An empty band clears the active row and reports that nothing moved.
            if (rows.Count == 0) { SetActiveRow(null); return false; }

            // With no active row, a step down opens the first row and a step up opens the last.
            int current = ActiveRow == null ? -1 : rows.IndexOf(ActiveRow);
            int next = current < 0
                ? (delta > 0 ? 0 : rows.Count - 1)
                : current + delta;

            // At either end the active row stays, and the step reports that nothing moved.
            if (next < 0 || next >= rows.Count) return false;

            // Moving also restarts timing on the new row.
            SetActiveRow(rows[next]);
            return true;
        }

        /// <summary>
        /// Sweeps the open row straight through, then leaves the next one open so the keyboard
        /// keeps going. False when there was nothing to sweep.
        /// </summary>
        internal bool SweepActive()
        {
            var row = ActiveRow;
            // Decided rows, or no active row, sweep nothing.
            if (row?.Suggestion == null || _decisions.IsDecided(row.Suggestion.EntryId)) return false;

            // This is not awaited. The row is filed straight away, and the write's outcome is
            // reported through status and events.
            ApplyRowAsync(row);
            return true;
        }

        /// <summary>
        /// Opens the first row when nothing is open yet, so a freshly loaded screen is working on a
        /// message rather than an empty pane. An open row stays where it is.
        /// </summary>
        internal void ActivateFirstRow()
        {
            // An active row that is still visible is kept.
            if (ActiveRow != null && VisibleRows.Contains(ActiveRow)) return;
            var rows = VisibleRows;
            SetActiveRow(rows.FirstOrDefault());
        }

        internal void SelectRow(SweepSuggestionViewModel row)
        {
            SetActiveRow(row);
        }

        private void SetActiveRow(SweepSuggestionViewModel row)
        {
            // Setting the same row again does not restart its timing.
            if (ReferenceEquals(ActiveRow, row)) return;

            // One timestamp ends the old row's timing and starts the new one's, so no time falls
            // between them.
            var now = DateTime.Now;

            // Carved before the row goes, so the read belongs to what the sweeper looked at rather than
            // to the next one.
            if (ActiveRow != null)
            {
                ActiveRow.IsActive = false;
                ActiveRow.EndTiming(now);
            }

            ActiveRow = row;

            if (ActiveRow != null)
            {
                // The new row starts timing when it opens, and that time is used when it is
                // applied.
                ActiveRow.IsActive = true;
                ActiveRow.BeginTiming(now);
            }

            OnPropertyChanged(nameof(ActiveRow));
        }

        private void AfterDecisionsChanged(bool rebuildBands = true)
        {
            // A decision changes only the count on screen, not which body a row belongs to, so a reconcile can skip the rebuild its bands would take right back.
            if (rebuildBands) RebuildGroups(); else AnnounceBandCounts();
            // The status is recomputed from every loaded row.
            UpdateStatus();
            UpdateTaskCreationSummary();
            OnPropertyChanged(nameof(DecidedCount));
            OnPropertyChanged(nameof(HasDecisions));
            OnPropertyChanged(nameof(ApplyableCount));
            OnPropertyChanged(nameof(CanApply));
        }

        private void RaiseBusyChanged(bool isBusy)
        {
            BusyChanged?.Invoke(this, isBusy);
            OnPropertyChanged(nameof(CanApply));
        }

        /// <summary>
        /// Only rows still in bands count, so decided rows are excluded.
        /// </summary>
        public int PendingCount => Groups.Sum(g => g.Count);

        public string SweepButtonText
        {
            get
            {
                int count = PendingCount;
                // A count of zero or less shows just "Sweep".
                return count <= 0 ? "Sweep" : "Sweep " + count.ToString();
            }
        }

        public string SweepSummaryText
        {
            get
            {
                // Counting is by the row's selected action, not its band. Thread rows are counted
                // under what they will do.
                var counts = Groups
                    .SelectMany(g => g.Rows)
                    .Where(r => r != null)
                    .GroupBy(r => r.SelectedAction)
                    .ToDictionary(g => g.Key, g => g.Count());

                var parts = new List<string>();
                // Singular and plural forms are given separately. Some forms are the same word.
                AddCountPart(SweepAction.Task, "task", "tasks", counts, parts);
                AddCountPart(SweepAction.BackToMe, "back to you", "back to you", counts, parts);
                AddCountPart(SweepAction.CompleteTask, "task completed", "tasks completed", counts, parts);
                AddCountPart(SweepAction.Link, "link", "links", counts, parts);
                AddCountPart(SweepAction.Archive, "archive", "archive", counts, parts);
                AddCountPart(SweepAction.Complete, "complete", "complete", counts, parts);
                AddCountPart(SweepAction.Delete, "delete", "delete", counts, parts);

                // With no counted actions the summary reads "Nothing to sweep".
                return parts.Count == 0 ? "Nothing to sweep" : string.Join(" · ", parts);
            }
        }


        internal void RefreshView()
        {
            _sortedView?.Refresh();
        }

        internal Planner Planner => _planner;
        internal string FolderEntryId => _folderEntryId;
        internal string StoreId => _storeId;

        /// <summary>
        /// Whether the loaded rows belong to the folder the screen now points at. Generation counts alone are
        /// not proof: the load that matches it is asynchronous, the click can land first, and a relaunch
        /// reproduces the same period with different problems.
        /// </summary>
        internal bool HasLoadedCurrentFolder =>
            HasLoaded &&
            string.Equals(_loadedFolderEntryId ?? string.Empty, _folderEntryId ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_loadedStoreId ?? string.Empty, _storeId ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Plain flag with no notification. Loads reset it and row changes set it.
        /// </summary>
        internal bool HasPendingChanges { get => _hasPendingChanges; set => _hasPendingChanges = value; }

        public string StatusText
        {
            get => _statusText;
            set
            {
                if (!string.Equals(_statusText, value, StringComparison.Ordinal))
                {
                    _statusText = value;
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        public string TaskCreationSummaryText
        {
            get => _taskCreationSummaryText;
            private set
            {
                if (!string.Equals(_taskCreationSummaryText, value, StringComparison.Ordinal))
                {
                    _taskCreationSummaryText = value;
                    OnPropertyChanged(nameof(TaskCreationSummaryText));
                }
            }
        }

        public string TaskCreationDurationDetail
        {
            get => _taskCreationDurationDetail;
            private set
            {
                if (!string.Equals(_taskCreationDurationDetail, value, StringComparison.Ordinal))
                {
                    _taskCreationDurationDetail = value;
                    OnPropertyChanged(nameof(TaskCreationDurationDetail));
                }
            }
        }

        public bool IsSuggestionLimitReached
        {
            get => _isSuggestionLimitReached;
            set
            {
                if (_isSuggestionLimitReached != value)
                {
                    _isSuggestionLimitReached = value;
                    OnPropertyChanged(nameof(IsSuggestionLimitReached));
                }
            }
        }

        public string BacklogNoticeText
        {
            get => _backlogNoticeText;
            private set
            {
                if (!string.Equals(_backlogNoticeText, value, StringComparison.Ordinal))
                {
                    _backlogNoticeText = value;
                    OnPropertyChanged(nameof(BacklogNoticeText));
                }
            }
        }

        /// <summary>
        /// Stated when the cap was reached, because the sweep abandons a query as soon as the cap is reached
        /// and otherwise gives no indication the screen is only looking at part of the inbox.
        /// </summary>
        private void UpdateBacklogNotice(int shown)
        {
            // With the cap not reached the notice is cleared and nothing is counted.
            if (!IsSuggestionLimitReached)
            {
                BacklogNoticeText = null;
                return;
            }

            // The total is read from the watcher when it is on this folder, and otherwise from a
            // folder count. The longer sentence is used only when the total is greater than the
            // rows shown.
            int total = IsWatcherOnQueue ? _watcher.CountItems() : CountFolder(null, _folderEntryId, _storeId);

            string notice = total > shown
                ? $"Showing the newest {shown:N0} of {total:N0} in this folder. Apply these and the next batch loads, or archive the older end of it."
                : $"Showing the newest {shown:N0}. Apply these and the next batch loads.";

            int held = _arrivalsHeldBack.Count;
            if (held > 0)
            {
                notice += held == 1
                    ? " One message has arrived since and will be in the next batch."
                    : $" {held:N0} messages have arrived since and will be in the next batch.";
            }

            BacklogNoticeText = notice;
        }

        /// <summary>
        /// Refreshed as the loaded rows leave, so the count can fall under the cap; the notice is read
        /// off the number it holds, so a stale one keeps saying a screenful is all there is.
        /// </summary>
        private void RefreshBacklogNotice()
        {
            // The count is of live rows with a suggestion, so decisions and departures lower the
            // figure.
            UpdateBacklogNotice(OpenQuestionCount);
        }

        /// <summary>
        /// The rows still standing for a message - what the cap is measured against.
        /// </summary>
        private int OpenQuestionCount => _allSuggestions.Count(r => r?.Suggestion != null);

        /// <summary>
        /// Reads the notice state, not the planner.
        /// </summary>
        public bool ArchiveTrainingInProgress => _archiveNotice == ArchiveTrainingNotice.Running;

        internal void SetLoading(bool isLoading, string message)
        {
            IsLoading = isLoading;
            LoadingMessage = message;
        }

        /// <summary>
        /// The overlay's words, without changing whether it is shown.
        /// </summary>
        internal void SetLoadingMessage(string message)
        {
            // The overlay's visibility is left as it is.
            LoadingMessage = message;
        }

        internal void StartArchiveTraining()
        {
            // Shows Running before the planner reports any progress.
            SetArchiveNotice(ArchiveTrainingNotice.Running);
        }

        /// <summary>
        /// Called by the tab when the screen is leaving the cache, so it stops listening to a planner
        /// it no longer owns. Only the events this type subscribes to are touched; others are left.
        /// </summary>
        internal void DetachPlannerEvents()
        {
            if (_watcher != null)
            {
                _watcher.Arrived -= Watcher_Arrived;
                _watcher.Dispose();
            }

            // The watcher is released even when there is no planner.
            if (_planner == null) return;

            _planner.ArchiveTrainingStatusChanged -= Planner_ArchiveTrainingStatusChanged;
            _planner.ArchiveTrainingProgress -= Planner_ArchiveTrainingProgress;
            _planner.SweepModelUpdated -= Planner_SweepModelUpdated;
            _planner.CategoriesRefreshed -= Planner_CategoriesRefreshed;
        }

        internal async Task EnsureEngineAndLoadAsync()
        {
            // A load needs a folder. Without one it throws before the overlay is shown.
            if (string.IsNullOrEmpty(_folderEntryId)) throw new InvalidOperationException("Smart Sweep target folder is not set.");

            SetLoading(true, "Opening Smart Sweep...");
            try
            {
                if (_source == null)
                {
                    // The source is fetched once on the thread pool, and later loads reuse it. The
                    // engine is null when the source is some other type.
                    await Task.Run(() =>
                    {
                        _source = _planner.GetSweepSuggestionSource();
                        _engine = _source as SweepSuggestionEngine;
                    });
                }

                await LoadSuggestionsAsync();
            }
            finally
            {
                // The overlay is left up if an apply owns it.
                if (IsLoading && !_isApplying) SetLoading(false, LoadingMessage);
            }
        }
        internal bool IsBusy => _isLoadingSuggestions || _isApplying;
        internal bool HasLoaded
        {
            get => _hasLoaded;
            // Setting it also re-announces the three visibilities that depend on it.
            private set
            {
                if (_hasLoaded == value) return;
                _hasLoaded = value;
                OnPropertyChanged(nameof(HasLoaded));
                OnPropertyChanged(nameof(EmptyVisibility));
                OnPropertyChanged(nameof(GroupsVisibility));
                OnPropertyChanged(nameof(DecidedVisibility));
            }
        }
        internal async Task LoadSuggestionsAsync()
        {
            // A second load is never started while one runs. It is only noted as needed when the
            // folder has moved since the running load began.
            if (_isLoadingSuggestions)
            {
                // The folder moved between the cancel and the cancellation reaching the worker.
                // Without this the load that started in the old folder keeps its place and the
                // screen sits in "Loading…" with rows it can no longer answer for.
                if (_loadingGeneration != _folderGeneration) _reloadRequested = true;
                return;
            }

            // The folder ids are captured with the generation, so the worker reads the folder that
            // was current when the load began, even if a switch lands mid-load.
            var generation = _folderGeneration;
            // This records which folder generation the running load belongs to. A second call
            // during the load compares against it to decide whether a fresh load must follow.
            _loadingGeneration = generation;
            var loadFolderEntryId = _folderEntryId;
            var loadStoreId = _storeId;

            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = new CancellationTokenSource();
            var localCancellation = _loadCancellation;

            _isLoadingSuggestions = true;
            ClearApplyOutcome();
            ClearFinishedArchiveTrainingNotice();
            SetLoading(true, "Loading suggestions...");
            HasPendingChanges = false;
            IsSuggestionLimitReached = false;
            RaiseBusyChanged(true);
            StatusText = "Loading suggestions...";

            try
            {
                var progress = new Progress<SweepProgress>(progressUpdate =>
                {
                    // Each report replaces the whole message.
                    LoadingMessage = FormatSweepProgress("Loading suggestions", progressUpdate);
                });

                // Set before the collection runs, so an arrival while it is still walking the folder waits
                // its turn.
                StartWatching();

                var exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Both sets are cleared on every load. A new batch starts with no held or
                // already-examined arrivals, and the backlog notice's held count starts again from
                // zero.
                _arrivalsHeldBack.Clear();
                _arrivalsExaminedWhileFull.Clear();

                // This is read once on the UI thread and passed in, so the worker does not consult
                // the model flag while it collects.
                bool useModel = _source.HasModel;
                var suggestions = await Task.Run(() => _source.CollectSuggestions(loadFolderEntryId, loadStoreId, MaxSuggestionCount, progress, localCancellation.Token, useModel, exclude), localCancellation.Token);

                // The folder can change while the collection runs on the thread pool. Rows read
                // from the old folder are thrown away here, and the finally block still clears the
                // busy state and starts any reload that was asked for.
                if (generation != _folderGeneration) return;
                // These record which folder the rows belong to, and are set only once the load is
                // known to be current.
                _loadedFolderEntryId = loadFolderEntryId;
                _loadedStoreId = loadStoreId;

                // The old rows are cleared only after the new set has arrived.
                _allSuggestions.Clear();
                var loadedRows = new List<SweepSuggestionViewModel>();

                foreach (var suggestion in suggestions)
                {
                    var viewModel = new SweepSuggestionViewModel(
                        suggestion,
                        OnSuggestionChanged,
                        categoryValue => EnsureCategoryOption(categoryValue),
                        (action, status) => ResolveActionOption(action, status));
                    viewModel.BuildChoices(ActionOptions);
                    // The picker is read at call time, so a picker set after loading still takes
                    // effect.
                    viewModel.TaskLinkPicker = (s) => TaskLinkPicker?.Invoke(s);
                    // Rows whose action has no band become Task rows before they are added.
                    AdoptRetiredAction(viewModel);
                    loadedRows.Add(viewModel);
                }

                // Filed once, in the order the work will be done, rather than handed to the view one
                // at a time while the collection was being built.
                loadedRows.Sort((a, b) => _suggestionComparer.Compare(a, b));
                foreach (var viewModel in loadedRows) _allSuggestions.Add(viewModel);

                _decisions.Clear();
                // The ledger follows exactly the loaded rows. Null ids are passed through as they
                // are.
                foreach (var row in _allSuggestions) _decisions.Track(row?.Suggestion?.EntryId);

                var oldestLoaded = _allSuggestions
                    .Where(vm => vm?.Suggestion != null)
                    .Select(vm => (DateTime?)vm.Suggestion.ReceivedTime)
                    .DefaultIfEmpty(null)
                    .Min();

                var folderContents = _watcher == null
                    ? null
                    : await Task.Run(() => _watcher.Snapshot(oldestLoaded));

                // The snapshot runs on the thread pool too, so a folder switch during it makes the
                // baseline belong to the wrong folder. The generation is checked again before the
                // tracker is reset.
                if (generation != _folderGeneration) return;

                // The arrival window closes only after the snapshot is taken. Ids that departed
                // while the collection ran are removed from the baseline below, so a message
                // deleted mid-load is not treated as present.
                var departed = _watcher?.CloseArrivalWindow() ?? Array.Empty<string>();

                // The watcher holds its snapshot back while a collection runs. Arrivals between the close
                // above and the replacement below are already inside the snapshot just taken, and a
                // departure removes its id from the snapshot again, so neither can resurrect a removed
                // row or shadow a new one.
                var baseline = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

                // A null snapshot, from offline mode or a failed read, gives a baseline of loaded
                // rows alone.
                foreach (var pair in folderContents ?? new List<KeyValuePair<string, DateTime>>())
                {
                    // Entries with an empty id are skipped, and the last date seen for an id wins.
                    if (!string.IsNullOrEmpty(pair.Key)) baseline[pair.Key] = pair.Value;
                }

                // The loaded rows themselves are folder members - the watcher's snapshot excludes the
                // tracker's departed ids, so a date the snapshot's walk could not show never enters
                // the baseline and the tracker would call the row departed on the first reconcile.
                foreach (var row in _allSuggestions)
                {
                    string id = row?.Suggestion?.EntryId;
                    // The loaded rows' own dates override the snapshot's, so every row is in the
                    // baseline.
                    if (!string.IsNullOrEmpty(id)) baseline[id] = row.Suggestion.ReceivedTime;
                }

                // Removal comes last, after the snapshot and the loaded rows were merged in, so a
                // departure wins over both. A row for a departed message is then seen as gone on
                // the next reconcile instead of being kept.
                foreach (var id in departed) baseline.Remove(id);

                // The tracker's known ids are replaced, so ids from the previous folder or load
                // are dropped.
                _arrivals.Reset(baseline);

                // The refresh is posted, not run straight away, so it uses the rows as they stand
                // after the rebuild below.
                RefreshViews();

                // Everything a disruption needs is in the load itself, so this cannot wait for the first
                // arrival - which might be hours away - and a reconcile whose read raced ahead of the
                // load could not bring it up either. Seeded without an announcement: one spoken when the
                // screen opens with a meeting on it is news; one promoted later is the whole point.
                foreach (var row in DisruptingRows) _announcedDisruptions.Add(row.Suggestion.EntryId);

                HasPendingChanges = false;
                // The cap counts what the collection returned, not the rows that survived. With a
                // cap of 200, a return of exactly 200 marks the list full even if every message
                // was collected.
                IsSuggestionLimitReached = suggestions.Count >= MaxSuggestionCount;
                // The shown count is what was collected, before any rows are filtered out.
                UpdateBacklogNotice(suggestions.Count);
                // Bands are rebuilt only after every field they read has been set.
                RebuildGroups();

                if (suggestions.Count >= MaxSuggestionCount)
                {
                    StatusText = $"Loaded {MaxSuggestionCount} suggestions (maximum reached).";
                }
                else
                {
                    int total = _allSuggestions.Count;
                    // The status counts the rows that are now live.
                    StatusText = total > 0 ? $"{Counted(total, "suggestion", "suggestions")} ready." : "No suggestions found.";
                }
            }
            catch (OperationCanceledException)
            {
                StatusText = "Suggestion loading cancelled.";
                // A cancelled load asks the view to redraw. The rows from before the cancel stay.
                ViewRefreshRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to load suggestions", ex);
                StatusText = "Failed to load suggestions.";
                // A failed load keeps the old rows and reports why.
                ReportError($"Unable to load suggestions: {ex.Message}");
            }
            finally
            {
                // Ownership taken by whichever load runs last: an earlier load that arrives here after
                // a later one has begun must not clear the later one's cancellation and overlay. By
                // the time another load can begin the previous one has reached this block, but the
                // check costs nothing and protects the case where it has not.
                if (ReferenceEquals(_loadCancellation, localCancellation))
                {
                    // The source is disposed only if it is still this load's own. A newer load may
                    // already have replaced the field, and disposing that one would break its
                    // cancellation.
                    _loadCancellation.Dispose();
                    _loadCancellation = null;
                }

                // Marked as loaded even after a failure or a cancel, so the empty state can show.
                HasLoaded = true;
                SetLoading(false, LoadingMessage);
                _isLoadingSuggestions = false;
                // Busy stays raised while an apply is running.
                RaiseBusyChanged(_isApplying);
                // Training notices are announced again, since the load may have cleared a finished
                // one.
                UpdateArchiveTrainingNotification();
                UpdateTaskCreationSummary();

                // The reload is posted at Background priority, after this finally block finishes,
                // so _isLoadingSuggestions is already false and the nested call is not turned away
                // as a duplicate.
                if (_reloadRequested)
                {
                    _reloadRequested = false;
                    // The lambda is async void inside an Action, so every exception must be caught
                    // within it.
                    _dispatcher.BeginInvoke(new Action(async () =>
                    {
                        try
                        {
                            await LoadSuggestionsAsync();
                            // The first row opens once the reloaded folder is ready.
                            ActivateFirstRow();
                        }
                        catch (Exception ex) { Logger.LogError("Triage: loading the inbox switched to mid-load failed.", ex); }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// How many messages this folder holds from before the cutoff, for the figure the transfer sheet
        /// shows before asking. -1 when there is no folder to read.
        /// </summary>
        internal Task<int> CountOlderThanAsync(DateTime cutoff)
        {
            var folder = _folderEntryId;
            // -1 means there is no planner or no folder to count.
            if (_planner == null || string.IsNullOrEmpty(folder)) return Task.FromResult(-1);

            var store = _storeId;
            return Task.Run(() => _planner.CountMessagesOlderThan(folder, store, cutoff));
        }

        /// <summary>
        /// Moves the folder's older half to its configured archive folder, then reloads so the rows it was
        /// offering stop pointing at message ids that have just changed homes.
        /// </summary>
        internal async Task ArchiveOlderThanAsync(DateTime cutoff, int expected)
        {
            // A second transfer, or one during an apply, returns at once.
            if (_isApplying) return;

            var folder = _folderEntryId;
            if (_planner == null || string.IsNullOrEmpty(folder))
            {
                NoticeReported?.Invoke(this, "There is no folder to archive from.");
                return;
            }

            var store = _storeId;

            _isApplying = true;
            RaiseBusyChanged(true);

            var cancellation = new CancellationTokenSource();
            ArchiveOlderResult result = null;

            try
            {
                // The overlay names the expected count passed in, which may differ from what is
                // actually moved.
                SetLoading(true, "Archiving " + Counted(expected, "message", "messages") + "...");

                var progress = new Progress<SweepProgress>(update =>
                {
                    // Archive progress replaces the overlay text as it arrives.
                    LoadingMessage = FormatSweepProgress("Archiving older mail", update);
                });

                using (ReplanCoordinator.SuspendReplanning(true))
                using (ReplanCoordinator.SuspendBackgroundSync())
                {
                    // Replanning and background sync are held off only while the transfer runs.
                    // One sync is requested after it finishes.
                    result = await Task.Run(() => _planner.ArchiveMessagesOlderThan(folder, store, cutoff, progress, cancellation.Token), cancellation.Token);
                }

                // The result describes itself against the cutoff.
                StatusText = result.Describe(cutoff);
                // The sync is requested only when the transfer finished without cancellation or
                // error.
                ReplanCoordinator.RequestSyncSweep();

                // Before the rows below are rebuilt: an archive transfer retires no row of its own, so
                // without this the task stays "unfiled" in the board's eyes.
                SweepApplied?.Invoke(this, new SweepsAppliedEventArgs(null, result.RetiredTaskIds));
            }
            catch (OperationCanceledException)
            {
                // A cancelled transfer does not reload, so rows for messages already moved stay
                // until the next load.
                StatusText = "Archiving cancelled. What was already archived stays archived.";
            }
            catch (Exception ex)
            {
                StatusText = "Failed to archive older mail.";
                ReportError($"Failed to archive older mail: {ex.Message}");
            }
            finally
            {
                // The overlay and busy state clear on every path, before any reload begins.
                SetLoading(false, LoadingMessage);
                _isApplying = false;
                RaiseBusyChanged(false);
                cancellation.Dispose();
            }

            // Nothing is reloaded when the transfer failed, was cancelled or changed nothing.
            if (result == null || !result.AnythingHappened) return;

            await LoadSuggestionsAsync();
            await RefreshAccountCountsAsync();
        }

        /// <summary>
        /// Only Complete and CompleteTask rows with a positive resolved time are logged. Nothing is
        /// logged when the work log is unavailable.
        /// </summary>
        private int RecordTimeSpentOnCompletedMail(IReadOnlyList<SweepSuggestionViewModel> written)
        {
            // Returns the minutes logged, or zero when there is nothing to log.
            if (_planner == null || !_planner.WorkLogAvailable || written == null) return 0;

            int recorded = 0;
            var cursor = DateTime.Now;

            foreach (var row in written)
            {
                var suggestion = row?.Suggestion;
                if (suggestion == null) continue;
                if (suggestion.EffectiveAction != SweepAction.Complete && suggestion.EffectiveAction != SweepAction.CompleteTask) continue;

                int minutes = row.SpentMinutesResolved;
                if (minutes <= 0) continue;

                _planner.LogWork(new MyPA.Planning.WorkLogEntry
                {
                    AccountEntryId = suggestion.StoreId,
                    TaskId = suggestion.EntryId,
                    Title = string.IsNullOrWhiteSpace(suggestion.Subject) ? "Email" : suggestion.Subject,
                    Category = suggestion.EffectiveCategory ?? string.Empty,
                    Start = cursor.AddMinutes(-minutes),
                    End = cursor,
                    Kind = MyPA.Planning.WorkLogKind.Activity,
                    Source = row.SpentWasMeasured ? MyPA.Planning.WorkLogSource.TaskMeasured : MyPA.Planning.WorkLogSource.TaskEstimated
                });

                recorded += minutes;
                cursor = cursor.AddMinutes(-minutes);
            }

            return recorded;
        }

        internal event EventHandler<int> EmailMinutesStated;

        internal Task ApplyRowAsync(SweepSuggestionViewModel row)
        {
            // A null row becomes a null list, which applies nothing.
            return ApplyRowsAsync(row == null ? null : new[] { row });
        }

        internal Task ApplyAllAsync()
        {
            return ApplyRowsAsync(Groups.SelectMany(g => g.Rows).ToList());
        }

        internal async Task ApplyRowsAsync(IReadOnlyList<SweepSuggestionViewModel> rows)
        {
            // Rows already decided, null rows and duplicates are dropped. Repeated keystrokes or a
            // double click apply a row once.
            var taken = rows?.Where(r => r?.Suggestion != null && !_decisions.IsDecided(r.Suggestion.EntryId)).Distinct().ToList()
                        ?? new List<SweepSuggestionViewModel>();
            if (taken.Count == 0) return;

            var now = DateTime.Now;
            // Timing is stopped before the decision, so the time measured on the active row ends
            // when it was sent.
            foreach (var row in taken) row.EndTiming(now);

            // The rows are filed locally while the write runs behind the overlay, so the sweeper moves
            // on instead of watching the list.
            var visible = VisibleRows;
            // The active row's index is taken before the rows are filed. The row now at that index
            // is opened next, clamped to the last row.
            int position = ActiveRow == null ? -1 : visible.IndexOf(ActiveRow);
            bool activeWasTaken = ActiveRow != null && taken.Contains(ActiveRow);
            // The active row is cleared before filing, so its timing has already ended.
            if (activeWasTaken) SetActiveRow(null);

            // Rows are filed locally before the apply gate is taken. A second apply queued behind
            // the gate never sees these rows as still pending.
            foreach (var row in taken) _decisions.Decide(row.Suggestion.EntryId);

            // Bands are rebuilt with the decided rows taken out.
            AfterDecisionsChanged();

            if (activeWasTaken)
            {
                var remaining = VisibleRows;
                if (remaining.Count > 0)
                {
                    SetActiveRow(remaining[Math.Min(position < 0 ? 0 : position, remaining.Count - 1)]);
                }
            }

            // The gate lets one write run at a time. Later applies wait here with their rows
            // already filed.
            await _applyGate.WaitAsync();
            try
            {
                // Writing runs under the gate.
                await WriteRowsAsync(taken);
            }
            finally
            {
                // The gate is released even when the write throws.
                _applyGate.Release();
            }
        }

        private async Task WriteRowsAsync(IReadOnlyList<SweepSuggestionViewModel> taken)
        {
            var suggestions = taken.Select(r => r.Suggestion).ToList();
            var ids = suggestions.Select(s => s.EntryId).ToList();
            // Rows with action None are still passed to the apply but are not counted as written.
            int writable = suggestions.Count(s => s.EffectiveAction != SweepAction.None);
            // A batch counts as touching tasks if any row creates, links, completes or returns a
            // task, or includes a flagged message.
            bool changesTasks = suggestions.Any(s =>
                s.EffectiveAction == SweepAction.Task ||
                s.EffectiveAction == SweepAction.Link ||
                s.EffectiveAction == SweepAction.CompleteTask ||
                s.EffectiveAction == SweepAction.BackToMe ||
                s.IncludesFlaggedMessage);

            // More than one row means a batch, and only a batch earns the overlay: opening it for one recategorised
            // message is the screen throwing up its hands over an operation the sweeper started by hand.
            bool showOverlay = taken.Count > 1;
            // Set before anything is shown, so CanApply and IsBusy take it into account.
            _isApplying = true;
            RaiseBusyChanged(true);
            // The count names only rows that will be written. Rows with action None are left out
            // of it.
            StatusText = "Applying " + Counted(writable, "message", "messages") + "...";

            // No caller can cancel this token, so a cancelled write comes only from the planner.
            var applyCancellation = new CancellationTokenSource();
            try
            {
                if (showOverlay) SetLoading(true, "Applying " + Counted(writable, "message", "messages") + "...");

                var progress = new Progress<SweepProgress>(progressUpdate =>
                {
                    // The overlay can come down underneath a batch already running: switching folder
                    // cancels the load, and cancelling owns the overlay. Without this check the
                    // still-running batch would put "Applying N of M…" back up over the newly loaded
                    // folder, with a Cancel button that raises the same cancellation the click did.
                    if (showOverlay) LoadingMessage = FormatSweepProgress("Applying", progressUpdate);
                });

                SweepApplyResult result;
                // Replanning is suspended only when the batch touches tasks.
                using (ReplanCoordinator.SuspendReplanning(changesTasks))
                {
                    // The token also stops the task from starting if cancellation comes first.
                    result = await Task.Run(() => _planner.ApplySweepSuggestions(suggestions, progress, applyCancellation.Token), applyCancellation.Token);
                }

                // May be null when no task was created.
                var created = result.Created;

                // Only messages Smart Sweep wrote are counted - not the rows traversed, which can
                // outnumber them quite a lot when most suggestions are "None".
                int recorded = RecordTimeSpentOnCompletedMail(taken);
                // Listeners are told only when minutes were logged.
                if (recorded > 0) EmailMinutesStated?.Invoke(this, recorded);

                int tasksCreated = created != null ? created.Count : 0;
                // Everything in the batch that did not become a task counts as filed, including
                // rows whose action is None.
                int messagesFiled = suggestions.Count - tasksCreated;
                // Completed, not cancelled or errored: this is the only place the screen states that
                // outcome before it hands over to the next row or the inbox reloads.
                EmptyHeadlineText = "Smart Sweep complete";
                // The summary names tasks only when some were created.
                EmptySummaryText = tasksCreated > 0
                    ? $"{Counted(tasksCreated, "message", "messages")} on the board, {messagesFiled} filed."
                    : $"{Counted(suggestions.Count, "message", "messages")} filed.";
                OnPropertyChanged(nameof(EmptyHeadlineText));
                OnPropertyChanged(nameof(EmptySummaryText));

                StatusText = tasksCreated > 0
                    ? $"Applied {Counted(suggestions.Count, "message", "messages")} - {Counted(tasksCreated, "task", "tasks")} to the board, {messagesFiled} filed."
                    : $"Applied {Counted(suggestions.Count, "message", "messages")} - all filed.";

                // The ledger, the tracker and the engine forget the ids only after the write
                // succeeds. A message that left is then treated as departed, not as a decided row.
                foreach (var id in ids)
                {
                    _decisions.Forget(id);
                    // The tracker forgets applied ids, so if the message is still in the folder,
                    // reconcile reports it as arrived again.
                    _arrivals.Remove(id);
                    _engine?.ForgetSuggestion(id);
                }

                // Applied rows leave the list only after the write succeeds.
                foreach (var row in taken) _allSuggestions.Remove(row);
                AfterDecisionsChanged();

                ReplanCoordinator.RequestSyncSweep();
                // Raised after the rows are gone, with what the write created and retired.
                SweepApplied?.Invoke(this, new SweepsAppliedEventArgs(created, result.RetiredTaskIds));

                // A full list that has just been emptied loads the next batch, so held arrivals
                // come in with it.
                if (IsSuggestionLimitReached && PendingCount == 0) await LoadSuggestionsAsync();
                await RefreshAccountCountsAsync();
            }
            catch (OperationCanceledException)
            {
                // The rows go back too: what was filed locally from a write that never happened would
                // otherwise stay hidden until the screen reloads.
                StatusText = "Apply cancelled.";
                // On cancellation the decisions are undone and the rows go back to their bands.
                // Rows whose write had already happened may still be present in the folder view.
                PutBack(ids);
            }
            catch (Exception ex)
            {
                StatusText = "Failed to apply.";
                // A failed write reaches no outlook item, so leaving the rows filed hid them until
                // the screen reloaded without saying why.
                PutBack(ids);
                ReportError($"Failed to apply Smart Sweep actions: {ex.Message}");
            }
            finally
            {
                // The source is disposed on every path.
                applyCancellation.Dispose();
                if (showOverlay) SetLoading(false, LoadingMessage);
                _isApplying = false;
                // Busy stays raised if a load started while the write ran.
                RaiseBusyChanged(_isLoadingSuggestions);
            }
        }

        private void PutBack(IEnumerable<string> ids)
        {
            // Undo returns each row to its band before the bands are rebuilt.
            foreach (var id in ids) _decisions.Undo(id);
            // Rebuilding puts the rows back in their bands and refreshes the counts.
            AfterDecisionsChanged();
        }

        internal void RefreshViews()
        {
            // Once a refresh is queued, or the dispatcher is shutting down, later requests are
            // dropped.
            if (_refreshScheduled || _dispatcher == null || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                return;
            }

            _refreshScheduled = true;
            _dispatcher.BeginInvoke(new Action(PerformRefreshViews), DispatcherPriority.Background);
        }

        private void OnSuggestionChanged(SweepSuggestionViewModel viewModel)
        {
            // A selection being reported is not a choice being made.
            if (viewModel == null || _adoptingRow || _dispatcher == null || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                return;
            }

            // Calls from other threads are re-posted to the UI thread.
            if (!_dispatcher.CheckAccess())
            {
                // Posted back to the UI thread at Background priority.
                _dispatcher.BeginInvoke(new Action(() => OnSuggestionChanged(viewModel)), DispatcherPriority.Background);
                return;
            }

            // Many changes in one burst update the status once.
            HasPendingChanges = true;
            ScheduleStatusUpdate();
        }

        private void ScheduleStatusUpdate()
        {
            if (_statusUpdateScheduled || _dispatcher == null || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                return;
            }

            _statusUpdateScheduled = true;
            _dispatcher.BeginInvoke(new Action(() =>
            {
                _statusUpdateScheduled = false;
                // The flag is cleared before the update, so a change made during it schedules
                // another.
                UpdateStatus();
            }), DispatcherPriority.Background);
        }

        private void PerformRefreshViews()
        {
            if (_dispatcher == null || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                // The flag is cleared even when shutdown stops the refresh.
                _refreshScheduled = false;
                return;
            }

            _refreshScheduled = false;
            RefreshView();
            ViewRefreshRequested?.Invoke(this, EventArgs.Empty);
            UpdateStatus();
        }

        private static string Counted(int count, string singular, string plural)
        {
            // "1 message" is singular. Zero and negative counts take the plural, for example "0
            // messages".
            return string.Format("{0} {1}", count, count == 1 ? singular : plural);
        }

        internal static string FormatSweepProgress(string baseMessage, SweepProgress progressUpdate)
        {
            return SweepProgressText.Format(baseMessage, progressUpdate);
        }

        /// <summary>
        /// Brings newly arrived mail into the queue instead of waiting for Refresh. Only ever IDs: a
        /// row's data is read in the apply's own pass, so an arrival there is assessed against what the
        /// rules and the mailbox say at that moment rather than against a read taken a beat earlier.
        /// </summary>
        private async Task IngestArrivalsAsync(IReadOnlyList<string> entryIds)
        {
            if (entryIds == null || entryIds.Count == 0 || _engine == null) return;

            // A collection replaces the rows wholesale, and a row taken while one is running is then
            // overwritten - its decision and its place with it. The ids stay unknown, so the next
            // reconcile offers them again.
            if (_isApplying) return;

            // A mailbox can deliver two items under one id; each would otherwise take a row and the second
            // would double-count every total until a reload.
            // The tail walk is charged for the arrivals it has refused, not the ones that pass: charging
            // only the latter meant an unchanged inbox's newest rows were asked about again after every
            // arrival.
            bool full = IsSuggestionLimitReached || OpenQuestionCount >= MaxSuggestionCount;

            // While full, ids examined before are skipped, so an unchanged inbox is not
            // re-classified on every arrival. Duplicate ids in one push are collapsed
            // case-insensitively so a message is classified once.
            var fresh = entryIds
                .Where(id => !string.IsNullOrEmpty(id) && !_arrivals.IsKnown(id))
                .Where(id => !full || !_arrivalsExaminedWhileFull.Contains(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (fresh.Count == 0) return;

            // The target and generation are captured before the thread-pool hop. The classifier
            // then reads the folder that was current when the push was taken.
            string folderEntryId = _folderEntryId;
            string storeId = _storeId;
            int generation = _folderGeneration;

            var arrivals = await Task.Run(() =>
            {
                var result = new List<SweepArrival>();
                foreach (var entryId in fresh)
                {
                    var arrival = _engine.ClassifyArrival(folderEntryId, storeId, entryId, true);
                    if (arrival?.Suggestion != null) result.Add(arrival);
                }
                return result;
            });

            // Checked after the classification rather than before it: a folder switch landing while the
            // classifier is reading rows has already made these assessments stale, and adding them to
            // the new folder's list is what put mail from the old one under the badge.
            if (generation != _folderGeneration || _isLoadingSuggestions)
            {
                return;
            }

            // Charged whatever the outcome: while the list is full an arrival is no longer taken on
            // trust, so skipping this set would let every later reconcile re-ask the same messages.
            if (full)
            {
                foreach (var id in fresh) _arrivalsExaminedWhileFull.Add(id);
            }

            int held = 0;
            foreach (var arrival in arrivals)
            {
                var suggestion = arrival.Suggestion;
                // This is checked again per arrival. The tracker can learn an id during the await,
                // for example from a reconcile that ran meanwhile.
                if (_arrivals.IsKnown(suggestion.EntryId)) continue;

                // Once the cap is reached, new mail waits for the next batch rather than growing the list
                // without bound. A disruption is the one thing a full list must not delay: a meeting that
                // begins today cannot wait for the operator to work through the batch already on screen.
                if ((full || OpenQuestionCount >= MaxSuggestionCount) && !suggestion.DisruptsToday)
                {
                    // A held id is counted once. The notice's figure is the size of the set, not
                    // the number of pushes that named it.
                    if (_arrivalsHeldBack.Add(suggestion.EntryId)) held++;
                    continue;
                }

                // An arrival whose message already has a row only adds its id to the tracker. No
                // second row is built for it.
                if (HasRowFor(suggestion.EntryId))
                {
                    // A standing row names the message by the id it was built from; remembering the
                    // replacement too is what keeps a later reconcile from reading it as having left.
                    _arrivals.Add(suggestion.EntryId, suggestion.ReceivedTime);
                    continue;
                }

                // The replacement goes in before the row it stands in for comes out.
                if (arrival.ReplacesPeer) RetireFoldedPeer(arrival.JoinedConversationWith, suggestion);

                var viewModel = new SweepSuggestionViewModel(
                    suggestion,
                    OnSuggestionChanged,
                    categoryValue => EnsureCategoryOption(categoryValue),
                    (action, status) => ResolveActionOption(action, status));
                viewModel.BuildChoices(ActionOptions);
                viewModel.TaskLinkPicker = (s) => TaskLinkPicker?.Invoke(s);
                AdoptRetiredAction(viewModel);
                // Arrivals are marked new until MarkAllSeen, or until their band recounts them.
                viewModel.IsNew = true;
                // The row is appended and placed into a band by the rebuild that follows.
                _allSuggestions.Add(viewModel);
                _arrivals.Add(suggestion.EntryId, suggestion.ReceivedTime);
                // The tracker and the ledger learn the id together with the row. Neither is
                // updated for held or refused arrivals.
                _decisions.Track(suggestion.EntryId);

                // A message taken here can bring the list to the cap, and nothing else ever looks again,
                // so the notice and the refusal above would stay off until something reloaded.
                if (!IsSuggestionLimitReached && OpenQuestionCount >= MaxSuggestionCount)
                {
                    IsSuggestionLimitReached = true;
                    full = true;
                }
            }

            // The cap moves on decisions and arrivals alike, so the notice cannot wait for an arrival to
            // be taken or it would hold a figure left over from one that was not.
            if (held > 0 | full) RefreshBacklogNotice();

            if (arrivals.Count > 0)
            {
                ClearApplyOutcome();
                // The rebuild runs after every pass that took any arrival, held ones included.
                RebuildGroups();
                UpdateStatus();
                UpdateTaskCreationSummary();
                // The count raised covers classified arrivals, including held ones and ones that
                // already had a row.
                ArrivalsIngested?.Invoke(this, arrivals.Count);

                // Only an addition can bring a meeting into reach that was not already there, so the
                // interruption is raised here and nowhere else.
                var disruption = BuildDisruption();
                if (disruption != null) MeetingDisrupted?.Invoke(this, disruption);
            }
        }

        /// <summary>
        /// Replaces the row of a message an arrival has folded into its conversation, carrying over the
        /// decisions made on it where the arrival has none of its own.
        /// </summary>
        private void RetireFoldedPeer(SweepSuggestion peer, SweepSuggestion arrival)
        {
            // Nothing is replaced when either side is missing or the peer has no row.
            if (peer == null || string.IsNullOrEmpty(peer.EntryId) || arrival == null) return;

            // The peer is found by id, ignoring case.
            var row = _allSuggestions.FirstOrDefault(r =>
                r?.Suggestion != null && string.Equals(r.Suggestion.EntryId, peer.EntryId, StringComparison.OrdinalIgnoreCase));
            if (row == null) return;

            // The sweeper's judgement is inherited only where the arrival has none of its own, because
            // the newest word is the one that counts.
            if (peer.FinalAction != SweepAction.None && arrival.FinalAction == SweepAction.None) arrival.FinalAction = peer.FinalAction;
            // The task status is inherited only when the arrival has none.
            if (peer.FinalTaskStatus.HasValue && !arrival.FinalTaskStatus.HasValue) arrival.FinalTaskStatus = peer.FinalTaskStatus;
            // A blank category on the arrival counts as having none.
            if (!string.IsNullOrWhiteSpace(peer.FinalCategory) && string.IsNullOrWhiteSpace(arrival.FinalCategory)) arrival.FinalCategory = peer.FinalCategory;

            // Removed without being answered: the arrival carries the decision now, and once it is
            // applied the task update goes to the message it arrived as.
            _allSuggestions.Remove(row);
            _decisions.Forget(peer.EntryId);
        }

        private void DropDeparted(IReadOnlyList<string> entryIds, int folderCount = -1)
        {
            // A null or empty list does nothing.
            if (entryIds == null || entryIds.Count == 0) return;

            var departed = new HashSet<string>(entryIds, StringComparer.OrdinalIgnoreCase);
            // Only rows whose ids are in the departed list are removed. Every departed id leaves
            // the tracker, with or without a row.
            var gone = _allSuggestions.Where(vm => vm?.Suggestion != null && departed.Contains(vm.Suggestion.EntryId)).ToList();

            if (gone.Count > 0)
            {
                // At most five subjects are logged, followed by an ellipsis when more rows went.
                Logger.LogInfo($"Triage: dropped {gone.Count} row(s) whose messages are no longer in the inbox" +
                               (folderCount >= 0 ? $" (the reading listed {folderCount} message(s); {_allSuggestions.Count - gone.Count} row(s) remain)" : string.Empty) +
                               ": " + string.Join(" | ", gone.Take(5).Select(r => $"“{r.Suggestion.Subject ?? string.Empty}”")) + (gone.Count > 5 ? " …" : string.Empty) + ".");
            }

            foreach (var viewModel in gone)
            {
                _allSuggestions.Remove(viewModel);
                _engine?.ForgetSuggestion(viewModel.Suggestion.EntryId);
                // The tracker forgets each removed row, so reconcile does not see it depart again.
                _arrivals.Remove(viewModel.Suggestion.EntryId);
            }

            // Ids without rows are also removed from the tracker.
            foreach (var id in entryIds) _arrivals.Remove(id);

            if (gone.Count > 0)
            {
                // Bands are rebuilt only when a row was actually removed.
                RebuildGroups();
                UpdateStatus();
                UpdateTaskCreationSummary();
                // Raised only when rows were actually removed.
                DepartedDropped?.Invoke(this, gone.Count);
            }
        }

        /// <summary>
        /// Drops the row of a message answered elsewhere, keeping the open row's place when it was
        /// that one.
        /// </summary>
        internal void RemoveAnswered(string entryId)
        {
            // An empty id does nothing.
            if (string.IsNullOrEmpty(entryId)) return;

            var active = ActiveRow;
            // EntryIds are compared ignoring case, as everywhere else.
            bool wasActive = active?.Suggestion != null && string.Equals(active.Suggestion.EntryId, entryId, StringComparison.OrdinalIgnoreCase);

            // The active replacement has to be taken before the row goes, because the open row is looked
            // up among the visible rows.
            int position = wasActive ? VisibleRows.IndexOf(active) : -1;

            DropDeparted(new[] { entryId });

            // Only the active row's removal moves the selection.
            if (!wasActive) return;

            var remaining = VisibleRows;
            // The next open row is the one now at the old index, clamped to the last row. Null
            // when the band is empty.
            SetActiveRow(remaining.Count == 0 ? null : remaining[Math.Min(Math.Max(position, 0), remaining.Count - 1)]);
        }

        /// <summary>
        /// The safety net behind every push signal: re-reads just the ids the last sync revealed and
        /// removes any the folder has stopped yielding - folder changed outside Outlook, switched device,
        /// or a triage pass whose own update pushes never arrived.
        /// </summary>
        internal async Task ReconcileAsync()
        {
            // Only a watcher on this queue may speak for it. During a reload the watcher still names the
            // departing folder, and its `None` means "no hook" rather than "no information" - every row
            // still showing would then be dropped beneath the screen that listed it.
            if (_engine == null || _isLoadingSuggestions || _isApplying || !IsWatcherOnQueue) return;

            // The folder can change underneath the read while it is on the thread pool. Without the
            // generation rechecked, that resolve would have dropped every row of the old folder against
            // the new one's snapshot.
            int generation = _folderGeneration;
            // The snapshot is limited to mail no older than the oldest message the tracker knows.
            // Older mail outside the loaded range is never read back as an arrival.
            DateTime? since = _arrivals.OldestKnownReceived;
            var folderContents = await Task.Run(() => _watcher.Snapshot(since));

            // A load that began during the read replaces the rows anyway, so this reading is
            // discarded.
            if (generation != _folderGeneration || _isLoadingSuggestions) return;

            // `None` is a refused read, not an empty folder. Holding here leaves the rows as they are:
            // the next sync's re-read, or `Refresh`, is what puts the question to the folder again.
            if (folderContents == null)
            {
                // A null reading means the folder could not be read, not that it is empty, so the
                // rows are left as they are.
                Logger.LogVerbose("Triage: the inbox could not be read this beat; the queue is left as it is.");
                return;
            }

            // One empty read cannot tell a hook that has not finished mounting from a folder that genuinely
            // emptied. A second empty read across two beats is the folder telling us so.
            if (folderContents.Count == 0 && _allSuggestions.Count > 0)
            {
                // The streak is reset only once a reading passes this check. Two empty readings in
                // a row are needed before rows are dropped.
                if (++_emptySnapshotStreak < 2)
                {
                    // The first empty reading is only logged.
                    Logger.LogVerbose("Triage: the inbox read back empty with rows still showing; waiting for a second reading before acting on it.");
                    return;
                }
            }

            // Any reading that gets this far resets the empty-reading streak, so one later empty
            // reading waits again.
            _emptySnapshotStreak = 0;

            // A hold cannot outlive the folder: once a message has left it, nothing is lost by stopping
            // refusing its id - the row, if there is one, goes the ordinary way below. Without this an
            // id taken somewhere else would sit in the set forever and undercount the next batch.
            if (_arrivalsHeldBack.Count > 0)
            {
                var inFolder = new HashSet<string>(folderContents.Select(pair => pair.Key), StringComparer.OrdinalIgnoreCase);
                // The examined set is trimmed only when some held id left the folder. Ids that
                // left but were examined and not held stay until the next load.
                if (_arrivalsHeldBack.RemoveWhere(id => !inFolder.Contains(id)) > 0)
                {
                    // Examined ids are trimmed against the same reading, so a message that comes
                    // back is examined again.
                    _arrivalsExaminedWhileFull.RemoveWhere(id => !inFolder.Contains(id));
                    // The notice is refreshed only when the held count went down.
                    RefreshBacklogNotice();
                }
            }

            // The delta compares the folder's ids against what the tracker knows, with no dates.
            var delta = _arrivals.Reconcile(folderContents.Select(pair => pair.Key));
            // An empty delta leaves the rows, the tracker and both streaks as they were.
            if (delta.IsEmpty) return;

            int loaded = _allSuggestions.Count;
            // A reading that would drop at least five rows and at least half of them is taken as
            // suspect and waits for a second reading. For example, 6 departures of 10 rows waits,
            // while 6 of 20 drops at once.
            if (delta.Departed.Count >= SuspectDepartures && delta.Departed.Count * 2 >= loaded)
            {
                if (++_massDepartureStreak < 2)
                {
                    // The log records both figures, so a suspect reading can be told apart from a
                    // real mass departure.
                    Logger.LogInfo($"Triage: a reading of the inbox listed {folderContents.Count} message(s) and would drop {delta.Departed.Count} of the {loaded} rows showing; " +
                                   "waiting for a second reading before acting on it.");
                    // The first suspect reading is only logged.
                    return;
                }
            }

            // This also resets when a delta passes the suspect test. Only consecutive suspect
            // readings are counted toward acting.
            _massDepartureStreak = 0;

            // The folder count is logged with any drop, so a wrong reading can be traced.
            DropDeparted(delta.Departed, folderContents.Count);
            // Departures are dropped before arrivals are ingested, so a replacement arriving in
            // the same delta is not matched against a row about to go.
            await IngestArrivalsAsync(delta.Arrived);
        }

        /// <summary>
        /// The minimum number of departures before a reading is treated as suspect.
        /// </summary>
        private const int SuspectDepartures = 5;
        private int _massDepartureStreak;

        internal void StartWatching()
        {
            if (string.IsNullOrEmpty(_folderEntryId)) return;
            // Does nothing when offline, because no watcher exists then.
            _watcher?.Watch(_folderEntryId, _storeId);
        }

        internal void StopWatching()
        {
            _watcher?.Unwatch();
        }

        internal void RestartWatching()
        {
            if (string.IsNullOrEmpty(_folderEntryId)) return;
            // The watch is dropped first, so a restart registers for the folder fresh.
            _watcher?.Unwatch();
            StartWatching();
        }

        /// <summary>
        /// Pushes with no ids, or that arrive during dispatcher shutdown, are dropped before
        /// posting.
        /// </summary>
        private void Watcher_Arrived(object sender, InboxArrival arrival)
        {
            // A push always names the folder it reads, so one for any other folder or store is dropped
            // when it is taken: while `SetTargetFolder` reloads, the watcher still names the departing
            // folder.
            if (arrival == null || arrival.EntryIds.Count == 0) return;
            if (_dispatcher == null || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;

            var ids = arrival.EntryIds;
            var folderEntryId = arrival.FolderEntryId;
            var storeId = arrival.StoreId;

            // The push is handled on the UI thread, where every collection here is owned. The
            // folder and store named by the push are checked there, not on the watcher's thread.
            _dispatcher.BeginInvoke(new Action(async () =>
            {
                // A watcher re-registered for another folder can release events from the one before it;
                // those must not reconcile.
                try
                {
                    // The folder named by the push must still be the target when the post runs.
                    if (!IsStillWatching(folderEntryId, storeId)) return;

                    await IngestArrivalsAsync(ids);
                    // The check is repeated after ingest because the await can span a folder
                    // switch.
                    if (IsStillWatching(folderEntryId, storeId)) await ReconcileAsync();
                }
                catch (Exception ex) { Logger.LogError("Triage: failed to take on arriving mail.", ex); }
            }), DispatcherPriority.Background);
        }

        private bool HasRowFor(string entryId)
        {
            return !string.IsNullOrEmpty(entryId) &&
                   _allSuggestions.Any(r =>
                       r?.Suggestion != null &&
                       string.Equals(r.Suggestion.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsStillWatching(string folderEntryId, string storeId)
        {
            // An empty folder id never matches, so a push with no folder is ignored.
            return !string.IsNullOrEmpty(folderEntryId) &&
                   string.Equals(_folderEntryId, folderEntryId, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(_storeId ?? string.Empty, storeId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        internal void CancelPendingLoad()
        {
            // Cancelling only signals. The running load's finally sees a different reference and
            // leaves this field alone.
            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = null;
        }

        private void ReportError(string message)
        {
            // Errors go to listeners only. Nothing is logged here.
            ErrorReported?.Invoke(this, message);
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Raised on whatever thread calls it. Callers here reach it on the UI thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public sealed class CategoryOption
        {
            public CategoryOption(string value, Color color)
            {
                // Values are normalized once here, so lookups and display both use the normalized
                // form. An empty value shows as "(None)".
                Value = SweepSuggestion.NormalizeCategoryValue(value);
                // Null normalizes to empty, which displays as "(None)".
                DisplayName = string.IsNullOrEmpty(Value) ? "(None)" : Value;
                ColorBrush = CreateBrush(color);
            }

            public string Value { get; }
            public string DisplayName { get; }
            public Brush ColorBrush { get; }

            public static CategoryOption CreateNone()
            {
                // The None option has a transparent swatch.
                return new CategoryOption(null, Colors.Transparent);
            }

            private static Brush CreateBrush(Color color)
            {
                var brush = new SolidColorBrush(color);
                // The brush is frozen so it can be shared by every row that shows this option.
                brush.Freeze();
                return brush;
            }
        }

        public IList<ActionOption> ActionOptions { get; }

        public sealed class PriorityOption
        {
            public PriorityOption(int value, string displayName)
            {
                // A null display name throws.
                Value = value;
                DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
                // High shows "!", Low shows "↓", and any other value "●".
                Glyph = ResolvePriorityGlyph(value);
                GlyphBrush = ResolvePriorityBrush(value);
            }

            public int Value { get; }
            public string DisplayName { get; }
            public string Glyph { get; }
            public Brush GlyphBrush { get; }

            private static string ResolvePriorityGlyph(int value)
            {
                return value switch
                {
                    (int)Microsoft.Office.Interop.Outlook.OlImportance.olImportanceHigh => "!",
                    (int)Microsoft.Office.Interop.Outlook.OlImportance.olImportanceLow => "↓",
                    _ => "●"
                };
            }

            private static Brush ResolvePriorityBrush(int value)
            {
                return value switch
                {
                    (int)Microsoft.Office.Interop.Outlook.OlImportance.olImportanceHigh => Brushes.Red,
                    (int)Microsoft.Office.Interop.Outlook.OlImportance.olImportanceLow => Brushes.RoyalBlue,
                    _ => Brushes.Gray
                };
            }
        }

        public IList<PriorityOption> PriorityOptions { get; }

        public sealed class IntensityOption
        {
            private const string IntensitySymbol = "🔥";

            public IntensityOption(int value, string displayName)
            {
                Value = value;
                DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
                Glyph = IntensitySymbol;
                GlyphBrush = ResolveIntensityBrush(value);
            }

            public int Value { get; }
            public string DisplayName { get; }
            public string Glyph { get; }
            public Brush GlyphBrush { get; }

            private static Brush ResolveIntensityBrush(int value)
            {
                // Two or more is red, one is grey, and zero or less is steel blue.
                if (value >= 2) return Brushes.Red;
                return value > 0 ? Brushes.Gray : Brushes.SteelBlue;
            }
        }

        public IList<IntensityOption> IntensityOptions { get; }

        public ObservableCollection<CategoryOption> CategoryOptions => _categoryOptions;

        public sealed class ActionOption
        {
            /// <summary>
            /// A null display name throws.
            /// </summary>
            public ActionOption(SweepAction action, string displayName, OlTaskStatus? taskStatus = null, string tooltip = null)
            {
                Action = action;
                DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
                TaskStatus = taskStatus;
                // With no tooltip, the display name is used.
                Tooltip = tooltip ?? displayName;
            }

            public SweepAction Action { get; }
            public string DisplayName { get; }
            public OlTaskStatus? TaskStatus { get; }
            public string Tooltip { get; }
        }

        private sealed class SweepSuggestionComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                if (ReferenceEquals(x, y)) return 0;
                // A non-row compares equal to everything, so mixed lists keep their relative order
                // under a stable sort.
                if (!(x is SweepSuggestionViewModel left) || !(y is SweepSuggestionViewModel right)) return 0;

                // Rows sort by action, then by the secondary key, then by the received key.
                int actionComparison = left.ActionOrder.CompareTo(right.ActionOrder);
                if (actionComparison != 0) return actionComparison;

                // The secondary key breaks ties within one action.
                int secondary = left.SecondarySortKey.CompareTo(right.SecondarySortKey);
                if (secondary != 0) return secondary;

                // Ties on both keys fall back to the received time.
                return left.ReceivedSortKey.CompareTo(right.ReceivedSortKey);
            }
        }

        public ICollectionView AllSuggestionsView => _viewSource.View;

        /// <summary>
        /// Both setters notify only on a change.
        /// </summary>
        public bool IsLoading { get => _isLoading; internal set { if (_isLoading != value) { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } } }
        /// <summary>
        /// Notifies only when the text changes.
        /// </summary>
        public string LoadingMessage { get => _loadingMessage; internal set { if (!string.Equals(_loadingMessage, value, StringComparison.Ordinal)) { _loadingMessage = value; OnPropertyChanged(nameof(LoadingMessage)); } } }

        private enum ArchiveTrainingNotice
        {
            None,
            Prompt,
            NoArchiveFolder,
            NothingToTrain,
            Paused,
            Running,
            Failed,
            BuildingModel,
            ModelReady,
            Completed
        }

        /// <summary>
        /// Every state except None shows the notice.
        /// </summary>
        public bool IsArchiveTrainingNoticeVisible => _archiveNotice != ArchiveTrainingNotice.None;

        public string ArchiveTrainingNotificationText
        {
            get
            {
                switch (_archiveNotice)
                {
                    case ArchiveTrainingNotice.Prompt:
                        return "Smart Sweep can learn what you keep for reference from your archived mail. Train it once and its suggestions start out closer to yours.";
                    case ArchiveTrainingNotice.NoArchiveFolder:
                        return "Smart Sweep has no archive folder to learn from. Choose one in Settings, under Email, then train.";
                    case ArchiveTrainingNotice.NothingToTrain:
                        return "Your archive folder has nothing old enough for Smart Sweep to learn from yet. Check the folder in Settings, under Email, or train later.";
                    case ArchiveTrainingNotice.Paused:
                        return "Archive training stopped part-way. It resumes when Outlook next starts, or now.";
                    // Running shows the latest progress text, or a general line before the first
                    // report.
                    case ArchiveTrainingNotice.Running:
                        // Shows what the planner has reported for this run, or a general message before it reports anything.
                        return string.IsNullOrEmpty(_archiveNoticeDetail)
                            ? "Training Smart Sweep from your archive in the background..."
                            : _archiveNoticeDetail;
                    case ArchiveTrainingNotice.Failed:
                        return string.IsNullOrEmpty(_archiveNoticeDetail)
                            ? "Archive training failed."
                            : "Archive training failed: " + _archiveNoticeDetail;
                    case ArchiveTrainingNotice.BuildingModel:
                        return "Archive training complete. Building your first Smart Sweep model in the background - this can take a few minutes.";
                    case ArchiveTrainingNotice.ModelReady:
                        return "Your Smart Sweep model is ready. Refresh when you are ready to see its suggestions.";
                    case ArchiveTrainingNotice.Completed:
                        return "Archive training complete.";
                    default:
                        // None returns null, which hides the text.
                        return null;
                }
            }
        }

        public bool ShowArchiveTrainingPrompt
        {
            get
            {
                // These states show the Train button. Failed also renames it to Try Again.
                return _archiveNotice == ArchiveTrainingNotice.Prompt ||
                       _archiveNotice == ArchiveTrainingNotice.NoArchiveFolder ||
                       _archiveNotice == ArchiveTrainingNotice.NothingToTrain ||
                       _archiveNotice == ArchiveTrainingNotice.Failed;
            }
        }

        public string ArchiveTrainingButtonText
        {
            // Failed is the only state that relabels the button.
            get { return _archiveNotice == ArchiveTrainingNotice.Failed ? "Try Again" : "Train"; }
        }

        public bool ShowArchiveTrainingResume => _archiveNotice == ArchiveTrainingNotice.Paused;

        /// <summary>
        /// The notice names a Settings location the screen cannot otherwise take the user to.
        /// </summary>
        public bool ShowArchiveTrainingSettingsLink =>
            _archiveNotice == ArchiveTrainingNotice.NoArchiveFolder ||
            _archiveNotice == ArchiveTrainingNotice.NothingToTrain;

        /// <summary>
        /// Empty text outside the two settings states, so no link shows.
        /// </summary>
        public string ArchiveTrainingLinkText => ShowArchiveTrainingSettingsLink ? "Open Settings" : string.Empty;

        /// <summary>
        /// Refresh appears only once the model is ready.
        /// </summary>
        public bool ShowArchiveTrainingRefresh => _archiveNotice == ArchiveTrainingNotice.ModelReady;

        /// <summary>
        /// Training can start from the prompt states or from Paused.
        /// </summary>
        public bool CanStartArchiveTraining => ShowArchiveTrainingPrompt || ShowArchiveTrainingResume;

        private void SetArchiveNotice(ArchiveTrainingNotice notice, string detail = null)
        {
            _archiveNotice = notice;
            // The detail is replaced every time, so a new state never shows the old text.
            _archiveNoticeDetail = detail;
            // Every notice property is announced again after each change.
            UpdateArchiveTrainingNotification();
        }

        internal void RefreshArchiveTrainingNotice()
        {
            if (_planner == null)
            {
                // With no planner the notice is cleared.
                SetArchiveNotice(ArchiveTrainingNotice.None);
                return;
            }

            // Running is checked before Paused and before the prompt.
            if (_planner.IsArchiveTrainingInProgress)
            {
                // The progress detail is kept only when training was already running, so a fresh
                // run starts on the general message.
                SetArchiveNotice(ArchiveTrainingNotice.Running, _archiveNotice == ArchiveTrainingNotice.Running ? _archiveNoticeDetail : null);
                return;
            }

            if (_planner.IsArchiveTrainingPaused)
            {
                // Paused outranks the prompt.
                SetArchiveNotice(ArchiveTrainingNotice.Paused);
                return;
            }

            // The planner's prompt outranks every finished state except a failure.
            if (_planner.NeedsArchiveSweepTrainingPrompt())
            {
                // A failure notice is kept instead of being replaced by the prompt, so the Try
                // Again button stays.
                if (_archiveNotice != ArchiveTrainingNotice.Failed)
                {
                    SetArchiveNotice(ArchiveTrainingNotice.Prompt);
                }

                return;
            }

            // Finished or failed states are kept and only re-announced. Anything else is cleared.
            if (_archiveNotice == ArchiveTrainingNotice.Failed ||
                _archiveNotice == ArchiveTrainingNotice.BuildingModel ||
                _archiveNotice == ArchiveTrainingNotice.ModelReady ||
                _archiveNotice == ArchiveTrainingNotice.Completed)
            {
                // Only re-announced; the state stays.
                UpdateArchiveTrainingNotification();
            }
            else
            {
                SetArchiveNotice(ArchiveTrainingNotice.None);
            }
        }

        private void ClearFinishedArchiveTrainingNotice()
        {
            // Only ModelReady and Completed clear on a reload. Failed and BuildingModel stay until
            // their own event.
            if (_archiveNotice == ArchiveTrainingNotice.ModelReady ||
                _archiveNotice == ArchiveTrainingNotice.Completed)
            {
                // Other states are left as they are.
                SetArchiveNotice(ArchiveTrainingNotice.None);
            }
        }

        public string AccountDisplayName
        {
            get => _accountDisplayName;
            private set
            {
                // Notifies only on a change.
                if (_accountDisplayName != value)
                {
                    _accountDisplayName = value;
                    OnPropertyChanged(nameof(AccountDisplayName));
                }
            }
        }

        public string FolderDisplayName
        {
            get => _folderDisplayName;
            private set
            {
                // Notifies only on a change.
                if (_folderDisplayName != value)
                {
                    _folderDisplayName = value;
                    OnPropertyChanged(nameof(FolderDisplayName));
                }
            }
        }

        /// <summary>
        /// Called after every state change.
        /// </summary>
        internal void UpdateArchiveTrainingNotification()
        {
            OnPropertyChanged(nameof(ArchiveTrainingNotificationText));
            OnPropertyChanged(nameof(IsArchiveTrainingNoticeVisible));
            OnPropertyChanged(nameof(ArchiveTrainingInProgress));
            OnPropertyChanged(nameof(ShowArchiveTrainingPrompt));
            OnPropertyChanged(nameof(ArchiveTrainingButtonText));
            OnPropertyChanged(nameof(ShowArchiveTrainingResume));
            OnPropertyChanged(nameof(ShowArchiveTrainingSettingsLink));
            OnPropertyChanged(nameof(ArchiveTrainingLinkText));
            OnPropertyChanged(nameof(ShowArchiveTrainingRefresh));
            OnPropertyChanged(nameof(CanStartArchiveTraining));
        }

        private void InitializeContextDetails()
        {
            // Both are resolved at once.
            AccountDisplayName = ResolveAccountDisplayName();
            FolderDisplayName = ResolveFolderDisplayName();
        }

        private string ResolveAccountDisplayName()
        {
            try
            {
                // The configured accounts are known by EntryId, and a store id is one, so they are
                // asked first.
                if (!string.IsNullOrEmpty(_storeId))
                {
                    // The planner is asked again each time. A failure falls to the outer catch.
                    var configured = _planner?.GetConfiguredAccounts();
                    var named = configured?.FirstOrDefault(a => string.Equals(a.EntryId, _storeId, StringComparison.OrdinalIgnoreCase));
                    if (named != null) return named.DisplayName;
                }

                var app = OutlookApplicationContext.GetApplication();
                var session = ((Microsoft.Office.Interop.Outlook._Application)app)?.Session;
                Microsoft.Office.Interop.Outlook.Store store = null;

                try
                {
                    if (session != null && !string.IsNullOrEmpty(_storeId))
                    {
                        // GetStoreFromID is used only with a store id.
                        store = ((Microsoft.Office.Interop.Outlook._NameSpace)session).GetStoreFromID(_storeId);
                    }

                    string displayName = store == null ? null : ((Microsoft.Office.Interop.Outlook._Store)store).DisplayName;
                    return string.IsNullOrWhiteSpace(displayName) ? "Unknown account" : displayName.Trim();
                }
                catch
                {
                    return "Unknown account";
                }
                finally
                {
                    // The COM objects are released whether or not the name was read.
                    if (store != null) Marshal.ReleaseComObject(store);
                    // The session is released only when it is a COM object.
                    if (session != null && Marshal.IsComObject(session)) Marshal.ReleaseComObject(session);
                }
            }
            catch
            {
                return "Unknown account";
            }
        }

        private string ResolveFolderDisplayName()
        {
            // An empty folder id shows "Unknown folder".
            if (string.IsNullOrEmpty(_folderEntryId)) return "Unknown folder";
            // Offline the folder is always shown as "Inbox".
            if (_planner.IsOffline) return "Inbox";

            var app = OutlookApplicationContext.GetApplication();
            // With no Outlook application the folder is shown as unknown.
            if (app == null) return "Unknown folder";

            Microsoft.Office.Interop.Outlook.NameSpace session = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;

            try
            {
                // A fresh namespace is taken and released here, so the shared application object
                // is not kept referenced.
                session = ((Microsoft.Office.Interop.Outlook._Application)app).GetNamespace("MAPI");
                // With no store id the folder is looked up through the default store.
                folder = string.IsNullOrEmpty(_storeId)
                    ? ((Microsoft.Office.Interop.Outlook._NameSpace)session).GetFolderFromID(_folderEntryId, Type.Missing)
                    : ((Microsoft.Office.Interop.Outlook._NameSpace)session).GetFolderFromID(_folderEntryId, _storeId);

                string name = folder?.Name;
                // Names are trimmed, and a blank name falls back to "Unknown folder".
                return string.IsNullOrWhiteSpace(name) ? "Unknown folder" : name.Trim();
            }
            catch
            {
                return "Unknown folder";
            }
            finally
            {
                if (folder != null) Marshal.ReleaseComObject(folder);
                // The namespace was acquired here, so it is released here.
                if (session != null) Marshal.ReleaseComObject(session);
            }
        }

        private void RebuildCategoryOptions()
        {
            // The lookup and the list are cleared together.
            _categoryLookup.Clear();
            _categoryOptions.Clear();

            var noneOption = CategoryOption.CreateNone();
            // None is the first option.
            _categoryOptions.Add(noneOption);
            // The None option always comes first and is keyed by the empty string.
            _categoryLookup[string.Empty] = noneOption;

            try
            {
                var categories = _planner?.GetOutlookCategories(_storeId);
                // A null list leaves just None.
                if (categories != null)
                {
                    foreach (var category in categories)
                    {
                        // Names are normalized before the duplicate check, so "Work" and "work "
                        // can collide.
                        string value = SweepSuggestion.NormalizeCategoryValue(category?.Name);
                        if (string.IsNullOrEmpty(value))
                        {
                            continue;
                        }

                        // The first category with a given name wins. Later duplicates, compared
                        // ignoring case, are skipped.
                        if (_categoryLookup.ContainsKey(value))
                        {
                            continue;
                        }

                        // Outlook colours with no mapping fall back to grey.
                        var option = new CategoryOption(value, ResolveCategoryColor(category.Color));
                        _categoryOptions.Add(option);
                        _categoryLookup[value] = option;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure leaves the None option and whatever loaded before it.
                Logger.LogError("Failed to load Outlook categories", ex);
            }

            // Rows are re-bound because the options they held came from the old list.
            foreach (var suggestion in _allSuggestions)
            {
                // Decided rows are re-bound too.
                suggestion?.RebindCategoryOption();
            }

            foreach (var suggestion in DecidedRows)
            {
                suggestion?.RebindCategoryOption();
            }
        }

        private void Planner_CategoriesRefreshed(object sender, CategoriesRefreshedEventArgs e)
        {
            // A refresh aimed at another account leaves this dropdown alone.
            if (e == null || !e.Matches(_storeId)) return;

            // Calls from other threads are re-posted to the UI thread.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(new Action(() => Planner_CategoriesRefreshed(sender, e)));
                return;
            }

            // Outlook hands over the master list once and then keeps it to itself, so a category renamed
            // in Options or a group applying as the screen opens would otherwise change nothing here.
            RebuildCategoryOptions();
        }

        internal CategoryOption EnsureCategoryOption(string category)
        {
            string normalized = SweepSuggestion.NormalizeCategoryValue(category);
            // The lookup key is the normalized value. Null and empty share the None key.
            string lookupKey = GetCategoryLookupKey(normalized);

            // An existing option is reused, so rows that name the same category share one.
            if (_categoryLookup.TryGetValue(lookupKey, out var existing))
            {
                // Returns the existing option.
                return existing;
            }

            if (string.IsNullOrEmpty(normalized))
            {
                if (!_categoryLookup.TryGetValue(string.Empty, out var noneOption))
                {
                    noneOption = CategoryOption.CreateNone();
                    _categoryLookup[string.Empty] = noneOption;

                    // A None option is added only to an empty list. Otherwise it is kept in the
                    // lookup alone.
                    if (CategoryOptions != null && CategoryOptions.Count == 0)
                    {
                        CategoryOptions.Add(noneOption);
                    }
                }

                // Returns None.
                return noneOption;
            }

            // A category not in the master list is added grey. It is placed after None in
            // display-name order, ignoring case.
            var option = new CategoryOption(normalized, FallbackCategoryColor);
            _categoryLookup[lookupKey] = option;
            int insertIndex = 1;
            // The search starts after None, which stays first.
            while (insertIndex < CategoryOptions.Count &&
                   string.Compare(CategoryOptions[insertIndex].DisplayName, option.DisplayName, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                insertIndex++;
            }

            // The option is inserted where it belongs, so the list stays sorted for the dropdown.
            CategoryOptions.Insert(insertIndex, option);
            return option;
        }

        /// <summary>
        /// Null and empty map to the same key.
        /// </summary>
        private static string GetCategoryLookupKey(string category) => string.IsNullOrEmpty(category) ? string.Empty : category;

        private static Color ResolveCategoryColor(OlCategoryColor color)
        {
            // An unmapped colour, including any added later, gives the fallback.
            return CategoryColorMap.TryGetValue(color, out var match) ? match : FallbackCategoryColor;
        }

        private void Planner_ArchiveTrainingStatusChanged(object sender, ArchiveTrainingStatusEventArgs e)
        {
            // Status updates are re-posted to the UI thread before the notice changes.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(new Action(() => Planner_ArchiveTrainingStatusChanged(sender, e)));
                return;
            }

            switch (e.Outcome)
            {
                case ArchiveTrainingOutcome.Running:
                    SetArchiveNotice(ArchiveTrainingNotice.Running);
                    break;
                // A failure is both shown on the notice and reported as an error when one is
                // present.
                case ArchiveTrainingOutcome.Failed:
                    // The detail is the error message, or nothing when none was given.
                    SetArchiveNotice(ArchiveTrainingNotice.Failed, e.Error?.Message);
                    if (e.Error != null)
                    {
                        ReportError("Unable to complete archive training: " + e.Error.Message);
                    }

                    break;
                case ArchiveTrainingOutcome.NoArchiveFolder:
                    SetArchiveNotice(ArchiveTrainingNotice.NoArchiveFolder);
                    break;
                case ArchiveTrainingOutcome.NothingToTrain:
                    SetArchiveNotice(ArchiveTrainingNotice.NothingToTrain);
                    break;
                // Paused shows the resume control instead of Train.
                case ArchiveTrainingOutcome.Paused:
                    SetArchiveNotice(ArchiveTrainingNotice.Paused);
                    break;
                case ArchiveTrainingOutcome.Completed:
                    // Completion shows BuildingModel until the sweep model reports ready, and
                    // Completed if it is ready already.
                    SetArchiveNotice(
                        _planner != null && !_planner.IsSweepModelReady
                            ? ArchiveTrainingNotice.BuildingModel
                            : ArchiveTrainingNotice.Completed);
                    break;
            }
        }

        private void Planner_ArchiveTrainingProgress(object sender, SweepProgress e)
        {
            // Progress is re-posted to the UI thread, where the notice is read.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(new Action(() => Planner_ArchiveTrainingProgress(sender, e)));
                return;
            }

            // Progress is shown only while the notice is Running. Reports arriving afterwards are
            // dropped.
            if (_archiveNotice != ArchiveTrainingNotice.Running || e == null)
            {
                return;
            }

            _archiveNoticeDetail = SweepProgressText.Format("Training Smart Sweep from your archive", e);
            OnPropertyChanged(nameof(ArchiveTrainingNotificationText));
        }

        private void Planner_SweepModelUpdated(object sender, System.EventArgs e)
        {
            // The model event is re-posted to the UI thread before the notice is checked.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(new Action(() => Planner_SweepModelUpdated(sender, e)));
                return;
            }

            // ModelReady appears only after BuildingModel, and only once the planner confirms the
            // model.
            if (_archiveNotice != ArchiveTrainingNotice.BuildingModel || _planner == null || !_planner.IsSweepModelReady)
            {
                return;
            }

            SetArchiveNotice(ArchiveTrainingNotice.ModelReady);
        }

        internal ActionOption ResolveActionOption(SweepAction action, int? status)
        {
            // Null before the options are built.
            if (ActionOptions == null)
            {
                return null;
            }

            OlTaskStatus? normalizedStatus = null;
            // Only Task rows use a status.
            if (action == SweepAction.Task)
            {
                // A Task with no status means Not Started. An undefined status number also becomes
                // Not Started.
                normalizedStatus = status.HasValue ? NormalizeTaskStatus(status.Value) : OlTaskStatus.olTaskNotStarted;
            }

            var match = ActionOptions.FirstOrDefault(option =>
            {
                if (option.Action != action)
                {
                    return false;
                }

                if (action == SweepAction.Task)
                {
                    // A Task matches only an option with the same status. Other actions take the
                    // first option for that action.
                    return option.TaskStatus.GetValueOrDefault() == normalizedStatus.GetValueOrDefault()
                        && option.TaskStatus.HasValue == normalizedStatus.HasValue;
                }

                return true;
            });

            // With no exact match, the first option for the action is used, or null when the
            // action has none.
            return match ?? ActionOptions.FirstOrDefault(option => option.Action == action);
        }

        private static OlTaskStatus NormalizeTaskStatus(int value)
        {
            // Any number outside the enum becomes Not Started.
            if (!Enum.IsDefined(typeof(OlTaskStatus), value))
            {
                return OlTaskStatus.olTaskNotStarted;
            }

            // A defined status is kept as it is.
            return (OlTaskStatus)value;
        }

        private IList<ActionOption> CreateActionOptions()
        {
            return new List<ActionOption>
            {
                new ActionOption(SweepAction.Task, "Not Started", OlTaskStatus.olTaskNotStarted, "Task - Not Started"),
                new ActionOption(SweepAction.Task, "In Progress", OlTaskStatus.olTaskInProgress, "Task - In Progress"),
                new ActionOption(SweepAction.Task, "Waiting", OlTaskStatus.olTaskWaiting, "Task - Waiting"),
                new ActionOption(SweepAction.BackToMe, "Back to me", null, "Task - Back to Me"),
                new ActionOption(SweepAction.CompleteTask, "Complete task", null, "Task - Completed"),
                new ActionOption(SweepAction.Complete, "Complete", null, "Task - Completed"),
                new ActionOption(SweepAction.Link, "Link to…", null, "Link to a task or an appointment"),
                new ActionOption(SweepAction.Archive, "Archive", null, null),
                new ActionOption(SweepAction.Delete, "Delete", null, null)
            };
        }

        internal void UpdateStatus()
        {
            // These counts cover every loaded row, decided ones included, unlike the band totals.
            int deleteCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Delete);
            int archiveCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Archive);
            // Thread rows are counted by the action they will take.
            int taskCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Task);
            int completeCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Complete);

            StatusText = $"Tasks: {taskCount} | Complete: {completeCount} | Archive: {archiveCount} | Delete: {deleteCount}";
            UpdateTaskCreationSummary();
        }

        internal void UpdateTaskCreationSummary()
        {
            // The three statuses a new task can start with.
            var qualifyingStatuses = new HashSet<OlTaskStatus>
            {
                OlTaskStatus.olTaskNotStarted,
                OlTaskStatus.olTaskInProgress,
                OlTaskStatus.olTaskWaiting
            };

            // Only Task rows with one of the three open statuses are counted toward the new tasks
            // and their time.
            var qualifying = _allSuggestions
                .Where(vm => vm.SelectedAction == SweepAction.Task && qualifyingStatuses.Contains(vm.SelectedTaskStatus))
                .ToList();

            int taskCount = qualifying.Count;
            // Total minutes are summed over the open task rows only.
            int totalMinutes = qualifying.Sum(vm => vm.DurationMinutes);

            TaskCreationSummaryText = taskCount == 0
                ? "No new tasks to add"
                : $"Adding {taskCount} {(taskCount == 1 ? "task" : "tasks")}";

            TaskCreationDurationDetail = taskCount == 0
                ? "No time being scheduled"
                : $"{FormatDuration(totalMinutes)} total";
        }

        private static string FormatDuration(int minutes)
        {
            // Zero or negative totals read "0 mins".
            if (minutes <= 0)
            {
                // Zero shows as "0 mins".
                return "0 mins";
            }

            var span = TimeSpan.FromMinutes(minutes);
            // Hours are whole hours, so 135 minutes reads "2 hrs 15 mins", 60 reads "1 hr", and 45
            // reads "45 mins".
            int hours = (int)span.TotalHours;
            int remainingMinutes = span.Minutes;

            if (hours > 0 && remainingMinutes > 0)
            {
                return $"{hours} {(hours == 1 ? "hr" : "hrs")} {remainingMinutes} mins";
            }
            if (hours > 0)
            {
                return $"{hours} {(hours == 1 ? "hr" : "hrs")}";
            }

            // Under an hour shows minutes only.
            return $"{remainingMinutes} mins";
        }

        internal void SortSuggestions()
        {
            // With fewer than two rows there is nothing to reorder.
            if (_allSuggestions.Count < 2)
            {
                return;
            }

            // The list is sorted as a copy.
            var ordered = _allSuggestions.ToList();
            ordered.Sort((a, b) => _suggestionComparer.Compare(a, b));

            for (int i = 0; i < ordered.Count; i++)
            {
                // Each row is moved to its target index in turn. The rows before it are already
                // placed, so each Move raises one change and the view is never reset.
                int currentIndex = _allSuggestions.IndexOf(ordered[i]);
                if (currentIndex != i)
                {
                    // Only rows out of place are moved.
                    _allSuggestions.Move(currentIndex, i);
                }
            }
        }

        private static void AddCountPart(SweepAction action, string one, string many, Dictionary<SweepAction, int> counts, List<string> parts)
        {
            // Actions with no rows are left out. The singular form is used only for a count of
            // one.
            if (counts.TryGetValue(action, out var count) && count > 0)
                parts.Add(count + " " + (count == 1 ? one : many));
        }
    }
}
