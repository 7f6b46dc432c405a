/*
 * Shows the sweep suggestions for one Outlook folder in a sortable grid. The user can change each
 * row's action, category, priority and similar settings, then hand them all to the planner to
 * apply. ShowSingleton reuses an open window instead of creating a second one, and a static field
 * tracks that window until it closes. After construction, the Loaded handler runs
 * LoadSuggestionsAsync, which collects suggestions on a background task and wraps each one in a
 * view model whose callbacks lead back into this window. Row edits return through
 * OnSuggestionChanged, which marks unsaved work and recounts the status line. Archive training
 * state arrives as planner events, is marshalled to the UI thread, and is shown as one
 * notification text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Office.Interop.Outlook;
using Action = System.Action;
using Exception = System.Exception;

namespace MyPA
{
    internal partial class SmartSweepWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Pairs a schedule target with the text shown for it in the target drop-down. DisplayName
        /// must not be null; Target is taken as given.
        /// </summary>
        public sealed class SweepTargetOption
        {
            public SweepTargetOption(SweepScheduleTarget target, string displayName)
            {
                Target = target;
                DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
            }

            public SweepScheduleTarget Target { get; }

            public string DisplayName { get; }
        }

        /// <summary>
        /// Static, so a listener can subscribe without holding a window instance. It is raised only
        /// after ApplyButton_Click finishes without an exception, just before the window closes.
        /// </summary>
        public static event EventHandler SweepsApplied;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The window ShowSingleton last opened. ClearCurrentWindow resets it only when the window
        /// that is closing is this same instance.
        /// </summary>
        private static SmartSweepWindow _currentWindow;
        private readonly Planner _planner;
        private readonly SweepSuggestionEngine _engine;
        /// <summary>
        /// Backing list of grid rows. Each successful load clears it and refills it.
        /// </summary>
        private readonly ObservableCollection<SweepSuggestionViewModel> _allSuggestions = new ObservableCollection<SweepSuggestionViewModel>();
        private readonly CollectionViewSource _viewSource;
        /// <summary>
        /// The view is cast to ListCollectionView so CustomSort can be set. Rows are re-sorted only
        /// when the view is refreshed, not when a row's values change.
        /// </summary>
        private readonly ListCollectionView _sortedView;
        /// <summary>
        /// Case-insensitive map from normalized category name to its option. The empty-string key
        /// holds the "none" option that CreateCategoryOptions adds first.
        /// </summary>
        private readonly Dictionary<string, TriageViewModel.CategoryOption> _categoryLookup;
        private string _statusText;
        private readonly string _folderEntryId;
        private readonly string _storeId;
        /// <summary>
        /// Token source for the load in progress. It is shared with that load's progress window so
        /// the window's cancel can stop the load, and it is disposed and nulled when the load ends.
        /// </summary>
        private CancellationTokenSource _loadCancellation;
        private bool _isLoading;
        private bool _isApplying;
        /// <summary>
        /// True while a PerformRefreshViews call is queued, so repeated RefreshViews calls queue
        /// only one.
        /// </summary>
        private bool _refreshScheduled;
        private bool _showArchiveTrainingPrompt;
        private bool _archiveTrainingInProgress;
        /// <summary>
        /// Set when a row is edited, cleared by a successful load or apply. CancelButton_Click
        /// reads it to decide whether to ask before discarding edits.
        /// </summary>
        private bool _hasPendingChanges;
        /// <summary>
        /// Last outcome message of archive training. It is shown only while no training runs, and
        /// it outranks the training prompt.
        /// </summary>
        private string _archiveTrainingStatusMessage;
        private string _archiveTrainingNotificationText;
        private const string ArchiveTrainingPromptText = "Train Smart Sweep on your archived mail so it understands what you keep for reference.";
        private const string ArchiveTrainingInProgressStatusText = "Training Smart Sweep from archive in the background...";
        private bool _initialLayoutCompleted;

        /// <summary>
        /// Maps Outlook's category color enum to WPF colors for the category drop-down. Any color
        /// missing from this table uses FallbackCategoryColor.
        /// </summary>
        private static readonly Dictionary<OlCategoryColor, Color> CategoryColorMap = new Dictionary<OlCategoryColor, Color>
        {
            { OlCategoryColor.olCategoryColorNone, Colors.Transparent },
            { OlCategoryColor.olCategoryColorRed, Color.FromRgb(0xE8, 0x11, 0x23) },
            { OlCategoryColor.olCategoryColorOrange, Color.FromRgb(0xFF, 0x8C, 0x00) },
            { OlCategoryColor.olCategoryColorPeach, Color.FromRgb(0xF7, 0x63, 0x0C) },
            { OlCategoryColor.olCategoryColorYellow, Color.FromRgb(0xFF, 0xB9, 0x00) },
            { OlCategoryColor.olCategoryColorGreen, Color.FromRgb(0x10, 0x7C, 0x10) },
            { OlCategoryColor.olCategoryColorTeal, Color.FromRgb(0x00, 0x82, 0x72) },
            { OlCategoryColor.olCategoryColorOlive, Color.FromRgb(0x84, 0x75, 0x45) },
            { OlCategoryColor.olCategoryColorBlue, Color.FromRgb(0x00, 0x63, 0xB1) },
            { OlCategoryColor.olCategoryColorPurple, Color.FromRgb(0x80, 0x34, 0xAD) },
            { OlCategoryColor.olCategoryColorMaroon, Color.FromRgb(0xA4, 0x26, 0x2C) },
            { OlCategoryColor.olCategoryColorSteel, Color.FromRgb(0x00, 0x5B, 0x70) },
            { OlCategoryColor.olCategoryColorDarkSteel, Color.FromRgb(0x34, 0x43, 0x4B) },
            { OlCategoryColor.olCategoryColorGray, Color.FromRgb(0x76, 0x76, 0x76) },
            { OlCategoryColor.olCategoryColorDarkGray, Color.FromRgb(0x4C, 0x4A, 0x48) },
            { OlCategoryColor.olCategoryColorBlack, Colors.Black },
            { OlCategoryColor.olCategoryColorDarkRed, Color.FromRgb(0x75, 0x0B, 0x1C) },
            { OlCategoryColor.olCategoryColorDarkOrange, Color.FromRgb(0xC7, 0x5C, 0x0E) },
            { OlCategoryColor.olCategoryColorDarkPeach, Color.FromRgb(0xC6, 0x4A, 0x11) },
            { OlCategoryColor.olCategoryColorDarkYellow, Color.FromRgb(0x98, 0x6F, 0x0B) },
            { OlCategoryColor.olCategoryColorDarkGreen, Color.FromRgb(0x0B, 0x6A, 0x0B) },
            { OlCategoryColor.olCategoryColorDarkTeal, Color.FromRgb(0x00, 0x4F, 0x59) },
            { OlCategoryColor.olCategoryColorDarkOlive, Color.FromRgb(0x61, 0x55, 0x31) },
            { OlCategoryColor.olCategoryColorDarkBlue, Color.FromRgb(0x00, 0x4E, 0x8C) },
            { OlCategoryColor.olCategoryColorDarkPurple, Color.FromRgb(0x5C, 0x2E, 0x91) },
            { OlCategoryColor.olCategoryColorDarkMaroon, Color.FromRgb(0x6B, 0x22, 0x32) }
        };

        /// <summary>
        /// Used for unmapped Outlook colors and for every category EnsureCategoryOption adds that
        /// Outlook did not list.
        /// </summary>
        private static readonly Color FallbackCategoryColor = Color.FromRgb(0x76, 0x76, 0x76);

        /// <summary>
        /// Uses Planner.Singleton. If that is null, the main constructor throws
        /// InvalidOperationException.
        /// </summary>
        public SmartSweepWindow(string folderEntryId, string storeId) : this(Planner.Singleton, folderEntryId, storeId)
        {
        }

        public SmartSweepWindow(Planner planner, string folderEntryId, string storeId)
        {
            // A null or empty folder id throws ArgumentNullException. storeId is not checked and
            // is passed on as given, null included.
            if (string.IsNullOrEmpty(folderEntryId))
            {
                throw new ArgumentNullException(nameof(folderEntryId));
            }

            _folderEntryId = folderEntryId;
            _storeId = storeId;
            _planner = planner ?? throw new InvalidOperationException("Planner is not initialized.");
            _engine = _planner.GetSweepSuggestionEngine();

            // The view source wraps _allSuggestions, so clearing and adding rows updates the grid
            // without rebinding.
            _viewSource = new CollectionViewSource { Source = _allSuggestions };
            _sortedView = (ListCollectionView)_viewSource.View;
            _sortedView.CustomSort = new SweepSuggestionComparer();
            // Created before CreateCategoryOptions, which fills it and reads _planner; that is why
            // _planner must already be set here.
            _categoryLookup = new Dictionary<string, TriageViewModel.CategoryOption>(StringComparer.OrdinalIgnoreCase);

            CategoryOptions = CreateCategoryOptions();
            TargetOptions = CreateTargetOptions();
            // Copied into a new list, so later changes to this list do not reach
            // SweepDurationOptions.WorkToDoDurations.
            DurationOptions = new List<int>(SweepDurationOptions.WorkToDoDurations);
            PriorityOptions = new List<TriageViewModel.PriorityOption>
            {
                new TriageViewModel.PriorityOption(0, "Low"),
                new TriageViewModel.PriorityOption(1, "Normal"),
                new TriageViewModel.PriorityOption(2, "High")
            };

            IntensityOptions = new List<TriageViewModel.IntensityOption>
            {
                new TriageViewModel.IntensityOption(0, "Low"),
                new TriageViewModel.IntensityOption(1, "Medium"),
                new TriageViewModel.IntensityOption(2, "High")
            };

            ActionOptions = CreateActionOptions();

            // Archive state is set before InitializeComponent, so no bindings exist yet. If
            // training is already running, the prompt is hidden regardless of what the planner
            // said just above.
            _planner.TriggerSweepTrainingCheck();
            ShowArchiveTrainingPrompt = _planner.NeedsArchiveSweepTrainingPrompt();
            if (_planner.IsArchiveTrainingInProgress)
            {
                ArchiveTrainingInProgress = true;
                ShowArchiveTrainingPrompt = false;
            }
            // Removed again in OnClosed. Until then, planner events may reach this window from any
            // thread.
            _planner.ArchiveTrainingStatusChanged += Planner_ArchiveTrainingStatusChanged;

            InitializeComponent();
            DataContext = this;
            Loaded += SmartSweepWindow_Loaded;
            Closed += SmartSweepWindow_Closed;

            // Caps the window at three quarters of the screen's work area.
            // AdjustWindowSizeForColumns sets the same limits again.
            var workArea = SystemParameters.WorkArea;
            MaxWidth = workArea.Width * 0.75;
            MaxHeight = workArea.Height * 0.75;

            // Forces a full layout pass before the window is shown, so the grid's columns have
            // ActualWidth values for AdjustWindowSizeForColumns to add up.
            ApplyTemplate();
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Arrange(new Rect(DesiredSize));
            UpdateLayout();

            AdjustWindowSizeForColumns();
            // Computes the notification text once for the state set above, now that the bound
            // controls exist.
            UpdateArchiveTrainingNotification();
        }

        /// <summary>
        /// If a window is open, it is restored from minimized, activated and focused, and nothing
        /// new is built. Otherwise a new window is built under a wait cursor, with a progress
        /// window shown first when the planner exists but reports its sweep model is not ready.
        /// </summary>
        public static void ShowSingleton(string folderEntryId, string storeId)
        {
            if (_currentWindow != null)
            {
                if (_currentWindow.WindowState == WindowState.Minimized)
                {
                    _currentWindow.WindowState = WindowState.Normal;
                }

                _currentWindow.Activate();
                _currentWindow.Focus();
                return;
            }

            var previousCursor = Mouse.OverrideCursor;
            BusyProgressWindow initializationProgress = null;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                var planner = Planner.Singleton;
                if (planner != null && !planner.IsSweepModelReady)
                {
                    initializationProgress = ShowInitializationProgressWindow();
                }

                var window = new SmartSweepWindow(folderEntryId, storeId);

                // Closed and nulled on success so the finally block does not close it twice. If
                // the constructor throws, the finally block closes it and the exception still
                // leaves this method.
                CloseInitializationProgressWindow(initializationProgress);
                initializationProgress = null;

                _currentWindow = window;
                window.Show();
                window.Activate();
            }
            finally
            {
                CloseInitializationProgressWindow(initializationProgress);
                // Restores whatever cursor override was in place before, whether construction
                // succeeded or not.
                Mouse.OverrideCursor = previousCursor;
            }
        }

        /// <summary>
        /// Shows a progress window owned by the active application window, or unowned when none is
        /// active.
        /// </summary>
        private static BusyProgressWindow ShowInitializationProgressWindow()
        {
            var owner = ResolveInitializationOwner();

            var progressWindow = new BusyProgressWindow("Getting Smart Sweep ready….")
            {
                Owner = owner,
                Title = "Getting Smart Sweep ready…."
            };

            progressWindow.Show();
            progressWindow.ResetProgress();
            progressWindow.Activate();
            // Invoking an empty delegate at Background priority makes the dispatcher finish
            // higher-priority work, including rendering, first. The progress window is therefore
            // painted before the caller keeps the UI thread busy.
            progressWindow.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            return progressWindow;
        }

        /// <summary>
        /// Returns null when there is no current Application or no active window.
        /// </summary>
        private static Window ResolveInitializationOwner()
        {
            return System.Windows.Application.Current?
                .Windows?
                .OfType<Window>()
                .FirstOrDefault(window => window.IsActive);
        }

        /// <summary>
        /// Null is a no-op, and only a visible window is closed. A call from another thread is
        /// marshalled to the progress window's own dispatcher.
        /// </summary>
        private static void CloseInitializationProgressWindow(BusyProgressWindow progressWindow)
        {
            if (progressWindow == null)
            {
                return;
            }

            if (progressWindow.Dispatcher.CheckAccess())
            {
                if (progressWindow.IsVisible)
                {
                    progressWindow.Close();
                }
            }
            else
            {
                progressWindow.Dispatcher.Invoke(() =>
                {
                    if (progressWindow.IsVisible)
                    {
                        progressWindow.Close();
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Fixed choice lists bound by the grid's editors. Only CategoryOptions changes after
        /// construction, when EnsureCategoryOption inserts a category.
        /// </summary>
        public IList<TriageViewModel.ActionOption> ActionOptions { get; }

        public IList<SweepTargetOption> TargetOptions { get; }

        public IList<int> DurationOptions { get; }

        public IList<TriageViewModel.PriorityOption> PriorityOptions { get; }

        public IList<TriageViewModel.IntensityOption> IntensityOptions { get; }

        public ObservableCollection<TriageViewModel.CategoryOption> CategoryOptions { get; }

        /// <summary>
        /// The same view object as _sortedView, so the grid shows the custom sort order.
        /// </summary>
        public ICollectionView AllSuggestionsView => _viewSource.View;

        /// <summary>
        /// Changing this also raises CanStartArchiveTraining and recomputes the notification, since
        /// both depend on it.
        /// </summary>
        public bool ShowArchiveTrainingPrompt
        {
            get => _showArchiveTrainingPrompt;
            private set
            {
                if (_showArchiveTrainingPrompt != value)
                {
                    _showArchiveTrainingPrompt = value;
                    OnPropertyChanged(nameof(ShowArchiveTrainingPrompt));
                    OnPropertyChanged(nameof(CanStartArchiveTraining));
                    UpdateArchiveTrainingNotification();
                }
            }
        }

        /// <summary>
        /// The training button is enabled only while the prompt is shown and no training runs.
        /// </summary>
        public bool CanStartArchiveTraining => ShowArchiveTrainingPrompt && !_archiveTrainingInProgress;

        /// <summary>
        /// The notice is visible whenever there is any notification text, whichever source it came
        /// from.
        /// </summary>
        public bool IsArchiveTrainingNoticeVisible => !string.IsNullOrEmpty(ArchiveTrainingNotificationText);

        public string ArchiveTrainingNotificationText
        {
            get => _archiveTrainingNotificationText;
            private set
            {
                if (_archiveTrainingNotificationText != value)
                {
                    _archiveTrainingNotificationText = value;
                    OnPropertyChanged(nameof(ArchiveTrainingNotificationText));
                    OnPropertyChanged(nameof(IsArchiveTrainingNoticeVisible));
                }
            }
        }

        /// <summary>
        /// Chooses one text by priority: running training first, then the last outcome message,
        /// then the prompt, else null. For example, with no training running, no outcome message
        /// and the prompt shown, the result is ArchiveTrainingPromptText.
        /// </summary>
        private void UpdateArchiveTrainingNotification()
        {
            string message = null;

            if (ArchiveTrainingInProgress)
            {
                message = ArchiveTrainingInProgressStatusText;
            }
            else if (!string.IsNullOrEmpty(_archiveTrainingStatusMessage))
            {
                message = _archiveTrainingStatusMessage;
            }
            else if (ShowArchiveTrainingPrompt)
            {
                message = ArchiveTrainingPromptText;
            }

            ArchiveTrainingNotificationText = message;
        }

        /// <summary>
        /// Null or whitespace clears the message, so the notification falls back to the prompt or
        /// to nothing. Any other text is trimmed.
        /// </summary>
        private void SetArchiveTrainingStatusMessage(string message)
        {
            _archiveTrainingStatusMessage = string.IsNullOrWhiteSpace(message)
                ? null
                : message.Trim();

            UpdateArchiveTrainingNotification();
        }

        /// <summary>
        /// The order of this list is the order of the target drop-down.
        /// </summary>
        private static List<SweepTargetOption> CreateTargetOptions()
        {
            return new List<SweepTargetOption>
            {
                new SweepTargetOption(SweepScheduleTarget.Today, "Today"),
                new SweepTargetOption(SweepScheduleTarget.NextWorkingDay, "Next working day"),
                new SweepTargetOption(SweepScheduleTarget.ByNextWorkingDay, "By next working day"),
                new SweepTargetOption(SweepScheduleTarget.ThisWeek, "This week"),
                new SweepTargetOption(SweepScheduleTarget.NextWeek, "Next week"),
                new SweepTargetOption(SweepScheduleTarget.ByEndOfNextWeek, "By end of next week"),
                new SweepTargetOption(SweepScheduleTarget.ThisMonth, "This month"),
                new SweepTargetOption(SweepScheduleTarget.Custom, "Custom")
            };
        }

        /// <summary>
        /// Puts the "none" option at index 0 under the empty key, then appends Outlook's categories
        /// in the order the planner returns them. Empty names and names already present after
        /// normalization (compared case-insensitively) are skipped. Any exception is logged,
        /// leaving "none" plus whatever was added before it.
        /// </summary>
        private ObservableCollection<TriageViewModel.CategoryOption> CreateCategoryOptions()
        {
            var options = new ObservableCollection<TriageViewModel.CategoryOption>();

            var noneOption = TriageViewModel.CategoryOption.CreateNone();
            options.Add(noneOption);
            _categoryLookup[string.Empty] = noneOption;

            try
            {
                var categories = _planner?.GetOutlookCategories(_storeId);
                if (categories != null)
                {
                    foreach (var category in categories)
                    {
                        var normalized = SweepSuggestion.NormalizeCategoryValue(category?.Name);
                        if (string.IsNullOrEmpty(normalized) || _categoryLookup.ContainsKey(normalized))
                        {
                            continue;
                        }

                        var option = new TriageViewModel.CategoryOption(normalized, ResolveCategoryColor(category.Color));
                        options.Add(option);
                        _categoryLookup[normalized] = option;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to load Outlook categories", ex);
            }

            return options;
        }

        /// <summary>
        /// Callback given to each row view model. It returns the existing option for a known
        /// category, or creates one with the fallback color and inserts it into CategoryOptions.
        /// </summary>
        internal TriageViewModel.CategoryOption EnsureCategoryOption(string category)
        {
            var normalized = SweepSuggestion.NormalizeCategoryValue(category);
            var lookupKey = GetCategoryLookupKey(normalized);

            if (_categoryLookup.TryGetValue(lookupKey, out var existing))
            {
                return existing;
            }

            if (string.IsNullOrEmpty(normalized))
            {
                return _categoryLookup[string.Empty];
            }

            var option = new TriageViewModel.CategoryOption(normalized, FallbackCategoryColor);
            _categoryLookup[lookupKey] = option;

            // Scanning starts at index 1 so "none" stays first. The new option goes before the
            // first entry whose name is not smaller. For example, with [none, Work, Home], "Misc"
            // stops at Work and goes in at index 1.
            var insertIndex = 1;
            while (insertIndex < CategoryOptions.Count && string.Compare(CategoryOptions[insertIndex].DisplayName, option.DisplayName, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                insertIndex++;
            }

            CategoryOptions.Insert(insertIndex, option);
            return option;
        }

        /// <summary>
        /// Turns null into the empty key that holds "none".
        /// </summary>
        private static string GetCategoryLookupKey(string category)
        {
            return string.IsNullOrEmpty(category) ? string.Empty : category;
        }

        private static Color ResolveCategoryColor(OlCategoryColor color)
        {
            if (CategoryColorMap.TryGetValue(color, out var mapped))
            {
                return mapped;
            }

            return FallbackCategoryColor;
        }

        /// <summary>
        /// async void event handler. LoadSuggestionsAsync catches its own errors and reports them.
        /// </summary>
        private async void SmartSweepWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadSuggestionsAsync();
        }

        /// <summary>
        /// OnClosed also clears the field. Clearing twice is harmless because ClearCurrentWindow
        /// compares references.
        /// </summary>
        private void SmartSweepWindow_Closed(object sender, EventArgs e)
        {
            ClearCurrentWindow(this);
        }

        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        /// <summary>
        /// Returns at once while a load is running, so a second Refresh click does nothing.
        /// Otherwise it replaces the token source, disables both buttons, collects suggestions off
        /// the UI thread behind a cancellable progress window, and rebuilds the rows after the
        /// await.
        /// </summary>
        private async Task LoadSuggestionsAsync()
        {
            if (_isLoading)
            {
                return;
            }

            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = new CancellationTokenSource();
            var localCancellation = _loadCancellation;

            _isLoading = true;
            // The old flag is kept so a cancelled or failed load restores it. A successful load
            // replaces every row, which discards earlier edits.
            var hadPendingChanges = _hasPendingChanges;
            _hasPendingChanges = false;
            ApplyButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            StatusText = "Loading suggestions...";

            Mouse.OverrideCursor = Cursors.Wait;

            CancellableProgressWindow progressWindow = null;

            try
            {
                // The progress window gets this load's token source so its cancel stops the load,
                // and it also acts as the IProgress sink for the engine.
                progressWindow = new CancellableProgressWindow("Gathering sweep suggestions...", localCancellation)
                {
                    Owner = this
                };
                progressWindow.Show();

                IProgress<SweepProgress> progress = progressWindow;
                // Read on the UI thread before the task starts, and passed into the background
                // call as a fixed value.
                var useModel = _engine.HasModel;

                // The token goes both to Task.Run and to the engine. Cancelling before the task
                // starts skips the run; cancelling later depends on the engine honouring the
                // token.
                var suggestions = await Task.Run(() =>
                    _engine.CollectSuggestions(_folderEntryId, _storeId, 120, progress, localCancellation.Token, useModel),
                    localCancellation.Token);

                progressWindow?.Close();
                progressWindow = null;

                // After the await, execution is back on the UI thread, so the bound collection can
                // be changed here. Each row gets callbacks for edits, categories and action
                // options.
                _allSuggestions.Clear();
                foreach (var suggestion in suggestions)
                {
                    var viewModel = new SweepSuggestionViewModel(
                        suggestion,
                        OnSuggestionChanged,
                        EnsureCategoryOption,
                        ResolveActionOption);
                    _allSuggestions.Add(viewModel);
                }

                // The refresh is queued, and it calls UpdateStatus when it runs. That replaces the
                // text set below with per-action counts, so "Suggestions ready." is shown only
                // briefly.
                RefreshViews();

                _hasPendingChanges = false;
                StatusText = _allSuggestions.Count > 0 ? "Suggestions ready." : "No suggestions found.";
            }
            catch (OperationCanceledException)
            {
                // OR-ing restores edits that existed before this load without clearing any made
                // during it.
                _hasPendingChanges |= hadPendingChanges;
                StatusText = "Suggestion loading cancelled.";
            }
            catch (Exception ex)
            {
                _hasPendingChanges |= hadPendingChanges;
                Logger.LogError("Failed to load suggestions", ex);
                StatusText = "Failed to load suggestions.";
                MessageBox.Show(this, "Unable to load suggestions: " + ex.Message, "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Clears any override instead of restoring a previous one.
                Mouse.OverrideCursor = null;
                progressWindow?.Close();

                // Disposes the source only if it is still this load's own.
                if (ReferenceEquals(_loadCancellation, localCancellation))
                {
                    _loadCancellation.Dispose();
                    _loadCancellation = null;
                }
                _isLoading = false;
                // Apply stays disabled while an apply is still running.
                if (!_isApplying)
                {
                    ApplyButton.IsEnabled = true;
                }
                RefreshButton.IsEnabled = true;
                UpdateArchiveTrainingNotification();
            }
        }

        /// <summary>
        /// Setting this to true drops the last outcome message, so a stale result does not come
        /// back once the run ends without a new message.
        /// </summary>
        private bool ArchiveTrainingInProgress
        {
            get => _archiveTrainingInProgress;
            set
            {
                if (_archiveTrainingInProgress != value)
                {
                    _archiveTrainingInProgress = value;
                    if (value)
                    {
                        _archiveTrainingStatusMessage = null;
                    }
                    UpdateArchiveTrainingNotification();
                    OnPropertyChanged(nameof(ArchiveTrainingInProgress));
                    OnPropertyChanged(nameof(CanStartArchiveTraining));
                }
            }
        }

        /// <summary>
        /// Starts training through the planner, then hides the prompt and shows the in-progress
        /// text at once, without waiting for a status event.
        /// </summary>
        private void ArchiveTrainingButton_Click(object sender, RoutedEventArgs e)
        {
            if (_planner == null)
            {
                return;
            }

            _planner.StartArchiveSweepTraining();
            ArchiveTrainingInProgress = true;
            ShowArchiveTrainingPrompt = false;
        }

        /// <summary>
        /// Events may arrive on any thread, so the handler re-posts itself to the window's
        /// dispatcher. When a run stops, the prompt state is read again from the planner and an
        /// outcome message is chosen: failure first, then "still in progress" if the planner still
        /// wants the prompt, else completed.
        /// </summary>
        private void Planner_ArchiveTrainingStatusChanged(object sender, ArchiveTrainingStatusEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Planner_ArchiveTrainingStatusChanged(sender, e)));
                return;
            }

            ArchiveTrainingInProgress = e.IsRunning;

            if (e.IsRunning)
            {
                ShowArchiveTrainingPrompt = false;
                return;
            }

            var prompt = _planner?.NeedsArchiveSweepTrainingPrompt() ?? false;
            ShowArchiveTrainingPrompt = prompt;

            if (e.Failed)
            {
                SetArchiveTrainingStatusMessage("Archive training failed.");

                if (e.Error != null)
                {
                    MessageBox.Show(this, "Unable to complete archive training: " + e.Error.Message, "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (prompt)
            {
                SetArchiveTrainingStatusMessage("Archive training is still in progress and will resume in the background when Outlook is running.");
            }
            else
            {
                SetArchiveTrainingStatusMessage("Archive training completed.");
            }
        }

        /// <summary>
        /// Queues a single PerformRefreshViews at Background priority. It does nothing if one is
        /// already queued or the dispatcher is shutting down.
        /// </summary>
        private void RefreshViews()
        {
            if (_refreshScheduled || Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            _refreshScheduled = true;
            Dispatcher.BeginInvoke(new Action(PerformRefreshViews), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Edit callback given to each row view model. It marshals to the UI thread, marks unsaved
        /// edits, recounts the status line and redraws the row. It does not re-sort, so an edited
        /// row keeps its place until Resort or a reload.
        /// </summary>
        private void OnSuggestionChanged(SweepSuggestionViewModel viewModel)
        {
            if (viewModel == null || Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnSuggestionChanged(viewModel)), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            _hasPendingChanges = true;
            UpdateStatus();

            if (SuggestionsGrid is null) return;

            // ContainerFromItem returns null for rows without a generated container, such as rows
            // scrolled out under virtualization, so only realized rows are redrawn.
            var container = SuggestionsGrid.ItemContainerGenerator.ContainerFromItem(viewModel) as DataGridRow;
            container?.InvalidateVisual();
        }

        /// <summary>
        /// Clears the flag before the shutdown check returns, so later RefreshViews calls can still
        /// queue.
        /// </summary>
        private void PerformRefreshViews()
        {
            if (Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                _refreshScheduled = false;
                return;
            }

            _refreshScheduled = false;
            _sortedView?.Refresh();
            SuggestionsGrid?.Items.Refresh();
            UpdateStatus();
        }

        /// <summary>
        /// Width is the sum of column widths plus the grid's side margins, the vertical scroll bar
        /// width and 40, clamped between MinWidth and 75% of the work area. For example, 900 of
        /// columns, margins 10 + 10 and a 17 scroll bar give 977, which fits a 1920-wide area's
        /// 1440 cap. Height is always set to 75% of the work area.
        /// </summary>
        private void AdjustWindowSizeForColumns()
        {
            double totalColumnsWidth = 0;
            foreach (DataGridColumn column in SuggestionsGrid.Columns)
            {
                totalColumnsWidth += column.ActualWidth;
            }

            var marginWidth = SuggestionsGrid.Margin.Left + SuggestionsGrid.Margin.Right;
            var horizontalAllowance = marginWidth + SystemParameters.VerticalScrollBarWidth + 40;

            var desiredWidth = totalColumnsWidth + horizontalAllowance;

            var workArea = SystemParameters.WorkArea;
            var maxWidth = workArea.Width * 0.75;

            MaxWidth = maxWidth;
            Width = Math.Min(maxWidth, Math.Max(MinWidth, desiredWidth));
            MaxHeight = workArea.Height * 0.75;
            Height = workArea.Height * 0.75;

            // Centers only on the first call, so a later resize does not move the window.
            if (!_initialLayoutCompleted)
            {
                CenterWithinWorkArea(workArea);
                _initialLayoutCompleted = true;
            }
        }

        private void CenterWithinWorkArea(Rect workArea)
        {
            double targetLeft = workArea.Left + (workArea.Width - Width) / 2;
            double targetTop = workArea.Top + (workArea.Height - Height) / 2;

            Left = targetLeft;
            Top = targetTop;
        }

        /// <summary>
        /// Callback that maps a suggestion's action, plus a task status for Schedule, to one of
        /// ActionOptions. A Schedule with no status maps to the not-started entry. A status with no
        /// matching Schedule entry, such as olTaskComplete, falls back to the first Schedule entry.
        /// Any other action matches on action alone.
        /// </summary>
        private TriageViewModel.ActionOption ResolveActionOption(SweepAction action, int? status)
        {
            if (ActionOptions == null)
            {
                return null;
            }

            OlTaskStatus? normalizedStatus = null;
            if (action == SweepAction.Schedule)
            {
                if (status.HasValue)
                {
                    normalizedStatus = NormalizeTaskStatus(status.Value);
                }
                else
                {
                    normalizedStatus = OlTaskStatus.olTaskNotStarted;
                }
            }

            var exactMatch = ActionOptions.FirstOrDefault(option =>
                option.Action == action &&
                (action != SweepAction.Schedule || option.TaskStatus == normalizedStatus));

            if (exactMatch != null)
            {
                return exactMatch;
            }

            return ActionOptions.FirstOrDefault(option => option.Action == action);
        }

        /// <summary>
        /// Values outside OlTaskStatus become olTaskNotStarted; defined values are cast through
        /// unchanged.
        /// </summary>
        private static OlTaskStatus NormalizeTaskStatus(int value)
        {
            if (!Enum.IsDefined(typeof(OlTaskStatus), value))
            {
                return OlTaskStatus.olTaskNotStarted;
            }

            return (OlTaskStatus)value;
        }

        /// <summary>
        /// The order matters: the fallback in ResolveActionOption takes the first entry for an
        /// action, so "Schedule" must stay ahead of "In Progress" and "Waiting".
        /// </summary>
        private IList<TriageViewModel.ActionOption> CreateActionOptions()
        {
            return new List<TriageViewModel.ActionOption>
            {
                new TriageViewModel.ActionOption(SweepAction.Schedule, "Schedule", OlTaskStatus.olTaskNotStarted),
                new TriageViewModel.ActionOption(SweepAction.Schedule, "In Progress", OlTaskStatus.olTaskInProgress),
                new TriageViewModel.ActionOption(SweepAction.Schedule, "Waiting", OlTaskStatus.olTaskWaiting),
                new TriageViewModel.ActionOption(SweepAction.Complete, "Complete"),
                new TriageViewModel.ActionOption(SweepAction.Hold, "Hold"),
                new TriageViewModel.ActionOption(SweepAction.Archive, "Archive"),
                new TriageViewModel.ActionOption(SweepAction.Delete, "Delete"),
                new TriageViewModel.ActionOption(SweepAction.Leave, "Leave")
            };
        }

        /// <summary>
        /// Opens the row's mail when its subject is clicked. Marking the event handled stops it
        /// from bubbling further up the grid.
        /// </summary>
        private void SubjectTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is SweepSuggestionViewModel viewModel)
            {
                viewModel.OpenMail();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Counts six actions, one pass each. Rows with any other action, such as None, are not
        /// counted.
        /// </summary>
        private void UpdateStatus()
        {
            var deleteCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Delete);
            var archiveCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Archive);
            var scheduleCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Schedule);
            var completeCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Complete);
            var holdCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Hold);
            var leaveCount = _allSuggestions.Count(vm => vm.SelectedAction == SweepAction.Leave);

            StatusText = $"Schedule: {scheduleCount} | Complete: {completeCount} | Hold: {holdCount} | Archive: {archiveCount} | Delete: {deleteCount} | Leave: {leaveCount}";
        }

        /// <summary>
        /// Sends every row's suggestion, null ones included, to the planner on a background task.
        /// It runs only if at least one suggestion has an effective action other than None. On
        /// success it raises SweepsApplied and closes; on cancel or error the window stays open
        /// with its edits.
        /// </summary>
        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isApplying) return;

            var suggestions = _allSuggestions.Select(vm => vm.Suggestion).ToList();
            var actionableCount = suggestions.Count(s => s != null && s.EffectiveAction != SweepAction.None);

            if (actionableCount == 0)
            {
                MessageBox.Show(this, "No sweep actions to apply.", "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _isApplying = true;
            ApplyButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            StatusText = "Applying sweep actions...";

            var applyCancellation = new CancellationTokenSource();
            var progressWindow = new CancellableProgressWindow("Applying sweep actions...", applyCancellation) { Owner = this };
            progressWindow.Show();

            try
            {
                IProgress<SweepProgress> progress = progressWindow;
                // The token goes to both Task.Run and the planner, and the progress window's
                // cancel uses the same source.
                await Task.Run(() => _planner.ApplySweepSuggestions(suggestions, progress, applyCancellation.Token), applyCancellation.Token);
                StatusText = "Sweep actions applied successfully.";
                _hasPendingChanges = false;
                SweepsApplied?.Invoke(this, EventArgs.Empty);
                // The finally block below still runs after Close.
                Close();
            }
            catch (OperationCanceledException)
            {
                StatusText = "Sweep cancelled.";
            }
            catch (Exception ex)
            {
                StatusText = "Failed to apply sweep.";
                MessageBox.Show(this, "Failed to apply sweep actions: " + ex.Message, "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                progressWindow.Close();
                applyCancellation.Dispose();

                // Apply stays disabled while a load is running.
                if (!_isLoading)
                {
                    ApplyButton.IsEnabled = true;
                }
                RefreshButton.IsEnabled = true;
                _isApplying = false;
            }
        }

        /// <summary>
        /// With unsaved edits, asks before closing. The dialog defaults to No, so only an explicit
        /// Yes discards the edits.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_hasPendingChanges)
            {
                var result = MessageBox.Show(
                    this,
                    "You have Smart Sweep edits that haven't been applied. Closing now will discard them. Do you want to close without applying?",
                    "Discard changes?",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            Close();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadSuggestionsAsync();
        }

        /// <summary>
        /// Re-applies the custom comparer so rows whose action or keys changed move to their sorted
        /// places.
        /// </summary>
        private void ResortButton_Click(object sender, RoutedEventArgs e)
        {
            _sortedView?.Refresh();
        }

        /// <summary>
        /// Cancels any running load and unsubscribes from the planner, so training events no longer
        /// reach this closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = null;

            if (_planner != null)
            {
                _planner.ArchiveTrainingStatusChanged -= Planner_ArchiveTrainingStatusChanged;
            }

            base.OnClosed(e);
            ClearCurrentWindow(this);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares references so a window that is not the tracked one cannot clear the field.
        /// </summary>
        private static void ClearCurrentWindow(SmartSweepWindow window)
        {
            if (ReferenceEquals(_currentWindow, window))
            {
                _currentWindow = null;
            }
        }

        /// <summary>
        /// Orders rows by ActionOrder, then SecondarySortKey, then ReceivedSortKey, all ascending.
        /// Items that are not row view models compare equal.
        /// </summary>
        private sealed class SweepSuggestionComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                if (ReferenceEquals(x, y))
                {
                    return 0;
                }

                if (!(x is SweepSuggestionViewModel a) || !(y is SweepSuggestionViewModel b))
                {
                    return 0;
                }

                var diff = a.ActionOrder.CompareTo(b.ActionOrder);
                if (diff != 0)
                {
                    return diff;
                }

                diff = a.SecondarySortKey.CompareTo(b.SecondarySortKey);
                if (diff != 0)
                {
                    return diff;
                }

                return a.ReceivedSortKey.CompareTo(b.ReceivedSortKey);
            }
        }
    }
}
