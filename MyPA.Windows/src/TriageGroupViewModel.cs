/*
 * View models and brush and glyph helpers for the triage view. A TriageGroupViewModel holds the
 * rows under one band and gets its header brushes from TriageActionPalette. TriageGlyphs turns an
 * action, plus a flag's task status, into a glyph string. TriageAccountViewModel carries an
 * account's count for display, and TriageRowChoice is one selectable dropdown entry. Every
 * settable property here raises PropertyChanged only when its value actually changes, and also
 * raises the computed properties that read the same field. The palette builds all its frozen
 * brushes once, when the type is first used.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace MyPA
{
    /// <summary>
    /// One inbox grouping and the rows routed under it.
    /// </summary>
    internal sealed class TriageGroupViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backs NewCount; HasNew reads it, so the setter raises both names.
        /// </summary>
        private int _newCount;
        private bool _isExpanded;
        private string _hint;

        private bool _isFirstEmpty;

        /// <summary>
        /// These three drop flags are set from outside during a drag, and each setter notifies only
        /// on a real change.
        /// </summary>
        private bool _isDropTarget;
        private bool _isDropHover;
        private bool _isDropBlocked;

        /// <summary>
        /// With threadKind left null this becomes a message band, so Action alone decides what
        /// DropText and ShowsActionLabel report.
        /// </summary>
        public TriageGroupViewModel(string title, string glyph, SweepAction? action, SweepThreadKind? threadKind = null)
        {
            Title = title;
            ThreadKind = threadKind;
            Glyph = glyph;
            Action = action;
            // Count and HasRows are computed from Rows, so without this handler bindings would
            // keep stale values after any add, remove or reset. Rows is get-only, so the handler
            // stays on the one collection for the group's lifetime.
            Rows.CollectionChanged += (s, e) => { OnPropertyChanged(nameof(Count)); OnPropertyChanged(nameof(HasRows)); };
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so Rows already exists when the
        /// handler is attached.
        /// </summary>
        public ObservableCollection<SweepSuggestionViewModel> Rows { get; } = new ObservableCollection<SweepSuggestionViewModel>();

        public string Title { get; }
        public string Glyph { get; }
        public SweepAction? Action { get; }

        /// <summary>Set only on a thread band. Null on every message band, where Action alone decides.</summary>
        public SweepThreadKind? ThreadKind { get; }

        /// <summary>True on a thread band.</summary>
        public bool IsThreadBand => ThreadKind != null;

        // Transparent on a band with no single action.
        public Brush HeaderBrush => Action.HasValue ? TriageActionPalette.BrushFor(Action.Value) : Brushes.Transparent;

        // The pointer-over twin of HeaderBrush.
        public Brush HeaderHoverBrush => Action.HasValue ? TriageActionPalette.HoverBrushFor(Action.Value) : TriageActionPalette.HoverBrushFor(default);

        // Thread bands and the Flag band show a per-cell action label.
        public bool ShowsActionLabel => IsThreadBand ? true : Action == SweepAction.Flag;

        /// <summary>
        /// Raised through the Rows.CollectionChanged handler, not from a setter.
        /// </summary>
        public int Count => Rows.Count;
        public bool HasRows => Rows.Count > 0;

        public bool IsDropTarget { get => _isDropTarget; set { if (_isDropTarget != value) { _isDropTarget = value; OnPropertyChanged(nameof(IsDropTarget)); } } }

        /// <summary>True on the first visible group reached with zero rows.</summary>
        public bool IsFirstEmpty { get => _isFirstEmpty; set { if (_isFirstEmpty != value) { _isFirstEmpty = value; OnPropertyChanged(nameof(IsFirstEmpty)); } } }
        public bool IsDropHover { get => _isDropHover; set { if (_isDropHover != value) { _isDropHover = value; OnPropertyChanged(nameof(IsDropHover)); } } }
        public bool IsDropBlocked { get => _isDropBlocked; set { if (_isDropBlocked != value) { _isDropBlocked = value; OnPropertyChanged(nameof(IsDropBlocked)); } } }

        /// <summary>What the drop would do. A thread band, or a band with no single action, returns nothing.</summary>
        public string DropText
        {
            // DropText reads only values fixed at construction, so it never changes and raises no
            // notification. For example, a thread band built with Action Flag still returns empty,
            // because the thread check nulls the action first.
            get
            {
                // A thread band acts by ThreadKind, a message band by Action.
                var a = IsThreadBand ? (SweepAction?)null : Action;
                if (a != null) switch (a.Value)
                {
                    case SweepAction.Flag:      return "Drop to make it a task";
                    case SweepAction.Link:      return "Drop to link it";
                    case SweepAction.Archive:   return "Drop to archive";
                    case SweepAction.MarkDone:  return "Drop to complete";
                    case SweepAction.Delete:    return "Drop to delete";
                }
                // Reached for a null action and for any action with no case above, such as Hold.
                return string.Empty;
            }
        }

        /// <summary>New rows since the last visit, or 0.</summary>
        public int NewCount { get => _newCount; set { if (_newCount != value) { _newCount = value; OnPropertyChanged(nameof(NewCount)); OnPropertyChanged(nameof(HasNew)); } } }

        /// <summary>
        /// Kept in step by the NewCount setter, which raises HasNew with it.
        /// </summary>
        public bool HasNew => _newCount > 0;

        /// <summary>
        /// Whitespace counts as a hint here; only null or empty hides it.
        /// </summary>
        public bool HasHint => !string.IsNullOrEmpty(_hint);

        public bool IsExpanded
        {
            get => _isExpanded;
            set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); } }
        }

        /// <summary>
        /// A short explanation shown on the group; blank where there is nothing worth saying.
        /// </summary>
        public string Hint
        {
            get => _hint;
            set
            {
                // The ordinal comparison means repeating the same text raises nothing. Going from
                // null to empty does raise both events, though HasHint is false either way.
                if (!string.Equals(_hint, value, System.StringComparison.Ordinal))
                {
                    _hint = value;
                    OnPropertyChanged(nameof(Hint));
                    OnPropertyChanged(nameof(HasHint));
                }
            }
        }

        /// <summary>
        /// Shared by every setter in this class, so bindings see the property name passed here.
        /// </summary>
        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>Segoe MDL2 glyphs, one per action.</summary>
    internal static class TriageGlyphs
    {
        /// <summary>
        /// Static glyph strings that bindings read directly; ForAction picks among them.
        /// </summary>
        public static readonly string Flag = "\uE7C1";
        public static readonly string Archive = "\uE7B8";
        public static readonly string Link = "\uF003";
        public static readonly string Complete = "\uE8FB";
        public static readonly string Hold = "\uE838";
        public static readonly string Delete = "\uE107";
        public static readonly string Leave = "\uE10A";

        // A flag row's task status.
        public static readonly string InProgress = "\uE768";   // Play
        public static readonly string Waiting = "\uE823";      // Clock

        /// <summary>
        /// The same string as Flag, kept under its own name for thread bands; ForAction never
        /// returns it.
        /// </summary>
        public static readonly string ThreadTask = "\uE7C1";   // Flag
        public static readonly string BackToMe = "\uE72A";
        public static readonly string CompleteTask = "\uE930";

        /// <summary>
        /// taskStatus is looked at only for Flag. For example, Flag with olTaskWaiting gives
        /// Waiting, while Flag with a null status or any other status gives the plain Flag glyph.
        /// </summary>
        public static string ForAction(SweepAction action, Microsoft.Office.Interop.Outlook.OlTaskStatus? taskStatus)
        {
            switch (action)
            {
                case SweepAction.Archive:  return Archive;
                case SweepAction.Flag:
                    if (taskStatus == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskInProgress)
                        return InProgress;
                    if (taskStatus == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskWaiting)
                        return Waiting;
                    return Flag;
                case SweepAction.Link:     return Link;

                case SweepAction.BackToMe:       return BackToMe;
                case SweepAction.CompleteTask:   return CompleteTask;

                case SweepAction.MarkDone:
                    return Complete;

                case SweepAction.Hold:
                    return Hold;

                case SweepAction.Delete:         return Delete;

                // Covers every SweepAction not named above, so an action added to the enum later
                // falls back to Leave.
                default:                   return Leave;
            }
        }
    }

    /// <summary>
    /// One account as Triage sees it: its name and how many messages its inbox or queue holds.
    /// A negative count renders as a dash rather than a number.
    /// </summary>
    internal sealed class TriageAccountViewModel : INotifyPropertyChanged
    {
        private int _count;
        private bool _isCurrent;
        private bool _showsQueue;

        /// <summary>
        /// A null or whitespace name is shown as "(account)". The count starts at 0, so CountText
        /// reads "0" until Count is set.
        /// </summary>
        public TriageAccountViewModel(string accountEntryId, string displayName)
        {
            AccountEntryId = accountEntryId;
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "(account)" : displayName;
        }

        public string AccountEntryId { get; }
        public string DisplayName { get; }

        public int Count
        {
            get => _count;
            set { if (_count != value) { _count = value; OnPropertyChanged(nameof(Count)); OnPropertyChanged(nameof(CountText)); } }
        }

        /// <summary>
        /// N0 groups digits by the current culture, so 12345 shows as "12,345" under en-US. Any
        /// negative count shows a dash.
        /// </summary>
        public string CountText => _count >= 0 ? _count.ToString("N0") : "—";

        public bool IsCurrent
        {
            get => _isCurrent;
            set { if (_isCurrent != value) { _isCurrent = value; OnPropertyChanged(nameof(IsCurrent)); } }
        }

        /// <summary>Whether Count is the open inbox's or the open queue's.</summary>
        public bool ShowsQueue
        {
            get => _showsQueue;
            // CountMeaning depends on this flag, so both names are raised together.
            set { if (_showsQueue != value) { _showsQueue = value; OnPropertyChanged(nameof(ShowsQueue)); OnPropertyChanged(nameof(CountMeaning)); } }
        }

        public string CountMeaning => _showsQueue
            ? "Left to answer in this queue."
            : "Messages in this inbox. Open it to see what Sweep proposes.";

        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Frozen brushes for each action: a tint toward white for rest, a lighter tint for row hover, and the
    /// full action colour for header hover and selection.
    /// </summary>
    internal static class TriageActionPalette
    {
        // Share of white mixed into the action colour, in percent.
        private const int WhiteMix = 65;

        // Share of white mixed into the action colour on row hover, in percent.
        private const int RowHoverWhiteMix = 35;

        /// <summary>
        /// Every brush table below is built from these keys. An action missing here falls back to
        /// transparent, NeutralHover or NeutralRowHover. Static fields initialize in textual order,
        /// so this table must stay above the tables built from it, or their builders would read
        /// null.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Color> SourceColours =
            new System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Color>
        {
            [SweepAction.Flag]          = System.Windows.Media.Color.FromRgb(0xD4, 0xED, 0xDA),
            [SweepAction.Link]          = System.Windows.Media.Color.FromRgb(0xCF, 0xE0, 0xF7),
            [SweepAction.Hold]          = System.Windows.Media.Color.FromRgb(0xFF, 0xF7, 0xCC),
            [SweepAction.MarkDone]      = System.Windows.Media.Color.FromRgb(0xFA, 0xD1, 0x7A),

            [SweepAction.CompleteTask]  = System.Windows.Media.Color.FromRgb(0xFA, 0xD1, 0x7A),
            
            [SweepAction.BackToMe]      = System.Windows.Media.Color.FromRgb(0xD4, 0xED, 0xDA),

            [SweepAction.Archive]       = System.Windows.Media.Color.FromRgb(0xFD, 0xE7, 0xA5),
            [SweepAction.Delete]        = System.Windows.Media.Color.FromRgb(0xF8, 0xD7, 0xDA),
        };

        /// <summary>
        /// Produces the resting tint that BrushFor returns, and so the band header brush.
        /// </summary>
        private static System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Brush> BuildBrushes()
        {
            var result = new System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Brush>();
            foreach (var pair in SourceColours)
            {
                var brush = Frozen(
                    Washed(pair.Value.R),
                    Washed(pair.Value.G),
                    Washed(pair.Value.B));
                result[pair.Key] = brush;
            }
            return result;
        }

        /// <summary>
        /// The arithmetic is done in int and never exceeds 255, so the cast back to byte is exact.
        /// For example, channel 200 gives 200 + 55 * 65 / 100 = 200 + 35 = 235.
        /// </summary>
        private static byte Washed(byte channel) => (byte)(channel + (255 - channel) * WhiteMix / 100);

        /// <summary>
        /// Produces the brushes that RowHoverBrushFor returns.
        /// </summary>
        private static System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Brush> BuildRowHoverBrushes()
        {
            var result = new System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Brush>();
            foreach (var pair in SourceColours)
            {
                result[pair.Key] = Frozen(
                    HalfWashed(pair.Value.R),
                    HalfWashed(pair.Value.G),
                    HalfWashed(pair.Value.B));
            }
            return result;
        }

        /// <summary>
        /// Mixes less white than Washed, so a row hover brush sits nearer the source colour than
        /// the resting tint. For example, channel 200 gives 200 + 55 * 35 / 100 = 219, against 235
        /// at rest.
        /// </summary>
        private static byte HalfWashed(byte channel) => (byte)(channel + (255 - channel) * RowHoverWhiteMix / 100);

        /// <summary>
        /// Reused for header hover and, through RowSelectedBrushFor, for row selection.
        /// </summary>
        private static System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Brush> BuildHoverBrushes()
        {
            var result = new System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Brush>();
            foreach (var pair in SourceColours)
            {
                // Full action colour.
                result[pair.Key] = Frozen(pair.Value.R, pair.Value.G, pair.Value.B);
            }
            return result;
        }

        private static readonly System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Brush> Brushes = BuildBrushes();

        private static readonly System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Brush> HoverBrushes = BuildHoverBrushes();
        /// <summary>
        /// Returned by HoverBrushFor for an action with no source colour, including the default
        /// value asked for by a group with no action.
        /// </summary>
        private static readonly System.Windows.Media.Brush NeutralHover =
            Frozen(0xF0, 0xF0, 0xF0);

        private static readonly System.Collections.Generic.Dictionary<SweepAction, System.Windows.Media.Brush> RowHoverBrushes = BuildRowHoverBrushes();
        private static readonly System.Windows.Media.Brush NeutralRowHover = Frozen(0xF3, 0xF3, 0xF3);
        private static readonly System.Windows.Media.Brush NeutralRowSelected = Frozen(0xE3, 0xE3, 0xE3);

        /// <summary>
        /// Transparent for an unmapped action, so such a header draws no tint.
        /// </summary>
        public static Brush BrushFor(SweepAction action)
        {
            return Brushes.TryGetValue(action, out var brush) ? brush : System.Windows.Media.Brushes.Transparent;
        }

        public static Brush HoverBrushFor(SweepAction action)
        {
            return HoverBrushes.TryGetValue(action, out var brush) ? brush : NeutralHover;
        }

        public static Brush RowHoverBrushFor(SweepAction action)
        {
            return RowHoverBrushes.TryGetValue(action, out var brush) ? brush : NeutralRowHover;
        }

        public static Brush RowSelectedBrushFor(SweepAction action)
        {
            // The key check is against RowHoverBrushes, but the indexer reads HoverBrushes. Both
            // tables are built from the same keys, so the indexer cannot miss. A mapped action is
            // selected in its full colour.
            return RowHoverBrushes.TryGetValue(action, out _) ? HoverBrushes[action] : NeutralRowSelected;
        }

        /// <summary>
        /// Freezing makes the brush immutable and usable from any thread, so one static instance
        /// can be shared by every binding.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// One choice in a triage row's dropdown: a payload, its glyph and font, a glyph brush, a display name,
    /// and whether it is selected.
    /// </summary>
    internal sealed class TriageRowChoice : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// Every value except IsSelected is fixed here, so only selection changes raise
        /// PropertyChanged.
        /// </summary>
        public TriageRowChoice(object payload, string glyph, string fontFamily, double fontSize, Brush glyphBrush, string displayName)
        {
            Payload = payload;
            Glyph = glyph;
            FontFamily = fontFamily;
            FontSize = fontSize;
            GlyphBrush = glyphBrush;
            DisplayName = displayName;
        }

        /// <summary>The object the choice carries.</summary>
        public object Payload { get; }
        public string Glyph { get; }
        public string FontFamily { get; }
        public double FontSize { get; }
        public Brush GlyphBrush { get; }
        public string DisplayName { get; }

        public bool IsSelected
        {
            get => _isSelected;
            // The event fires only on a real change, so setting the same value again does not
            // refresh bound views.
            set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
