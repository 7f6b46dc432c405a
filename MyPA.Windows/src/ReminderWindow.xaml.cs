using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Reminders;

namespace MyPA
{
    /// <summary>
    /// The reminder in the corner of Outlook's screen: the reminder on show in a box
    /// coloured by its stage, with the other reminders that are due listed beneath it.
    /// </summary>
    public partial class ReminderWindow : ModernWindow
    {
        /// <summary>
        /// The most other reminders listed beneath the box.
        /// </summary>
        private const int MostRows = 4;

        /// <summary>
        /// The height the window is drawn at when the screen has room for it.
        /// </summary>
        private const double FullHeight = 640;

        /// <summary>
        /// The space the window keeps between itself and the edges of the work area.
        /// </summary>
        private const double CornerGap = 10;

        private ReminderCard _showing;
        private IReadOnlyList<ReminderCard> _cards = Array.Empty<ReminderCard>();
        private DateTime _now;
        private Func<ReminderCard, string> _working;
        private string _pickedKey;
        /// <summary>
        /// An empty value means no rows have been built.
        /// </summary>
        private string _rowsFor = string.Empty;

        // A readable ground, ink and bar colour per stage.
        private static readonly Brush CalmBand = Frozen(0xF3, 0xF6, 0xFA);
        private static readonly Brush CalmInk = Frozen(0x1F, 0x23, 0x28);
        private static readonly Brush CalmBar = Frozen(0x2A, 0x5B, 0xB8);

        private static readonly Brush ReadyBand = Frozen(0xFF, 0xF3, 0xD6);
        private static readonly Brush ReadyInk = Frozen(0x7A, 0x42, 0x00);
        private static readonly Brush ReadyBar = Frozen(0xE0, 0x9A, 0x1F);

        private static readonly Brush GoBand = Frozen(0xFD, 0xE8, 0xE8);
        private static readonly Brush GoInk = Frozen(0xA1, 0x1D, 0x1D);
        private static readonly Brush GoBar = Frozen(0xD6, 0x45, 0x45);

        private static readonly Brush QuietInk = Frozen(0x6B, 0x74, 0x80);

        /// <summary>
        /// Raised when the user asks something of the reminder on show.
        /// </summary>
        internal event EventHandler<ReminderRequestEventArgs> Requested;

        public ReminderWindow()
        {
            InitializeComponent();
            ScreenBounds.StartOnOutlookScreen(this);
            WindowActivation.MakeNonActivating(this);
            TracePointer();
        }

        /// <summary>
        /// Logs what the pointer and the window do, so that a press which seems to get
        /// lost can be followed in the trace.
        /// </summary>
        private void TracePointer()
        {
            MouseEnter += (s, e) => ReminderTrace.Write("Pointer: on the window.");
            MouseLeave += (s, e) => ReminderTrace.Write("Pointer: off the window.");
            primaryButton.MouseEnter += (s, e) => ReminderTrace.Write("Pointer: on the main button.");
            primaryButton.MouseLeave += (s, e) => ReminderTrace.Write("Pointer: off the main button.");

            PreviewMouseLeftButtonDown += (s, e) =>
                ReminderTrace.Write("Pointer: pressed, on " + Describe(e.OriginalSource) + ".");
            PreviewMouseLeftButtonUp += (s, e) =>
                ReminderTrace.Write("Pointer: released, on " + Describe(e.OriginalSource) + ".");
            LostMouseCapture += (s, e) => ReminderTrace.Write("Pointer: capture lost.");

            Activated += (s, e) => ReminderTrace.Write("Window: activated.");
            Deactivated += (s, e) => ReminderTrace.Write("Window: deactivated.");
            LocationChanged += (s, e) =>
                ReminderTrace.Write($"Window: moved to {Left:0},{Top:0}.");
            SizeChanged += (s, e) =>
                ReminderTrace.Write($"Window: size {e.NewSize.Width:0}x{e.NewSize.Height:0}.");
            IsVisibleChanged += (s, e) =>
            {
                ReminderTrace.Write((bool)e.NewValue ? "Window: visible." : "Window: not visible.");
                // Hiding always reports zero room, whatever hid the window.
                if (!(bool)e.NewValue)
                {
                    // A hidden window takes no room in the corner.
                    CornerStack.SetReminder(0);
                }
            };
        }

        /// <summary>
        /// What a press reached: walking up from the element that was hit to the first
        /// one that has a name, so the log says "primaryButton" rather than the element
        /// that actually owns the pointer.
        /// </summary>
        private static string Describe(object source)
        {
            if (!(source is FrameworkElement element))
            {
                return source?.GetType().Name ?? "nothing";
            }

            // The walk starts at the element that was hit, so that element's own name is used when
            // it has one.
            for (DependencyObject parent = element; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is FrameworkElement named && !string.IsNullOrEmpty(named.Name))
                {
                    return named.Name;
                }
            }

            // No named ancestor was found, so the hit element's type is logged instead.
            return element.GetType().Name;
        }

        /// <summary>
        /// The card on display right now; null until the first cards are presented.
        /// </summary>
        internal ReminderCard Showing => _showing;

        /// <summary>
        /// Shows the cards: the one brought up, or the one picked before while it is
        /// still there, and otherwise the first, with the rest listed beneath it.
        /// </summary>
        internal void Present(IReadOnlyList<ReminderCard> cards, DateTime now,
            string bringUp, Func<ReminderCard, string> working)
        {
            _cards = cards ?? Array.Empty<ReminderCard>();
            _now = now;
            _working = working;
            // On an empty list the box keeps drawing the previous card, and _showing is not
            // cleared. _cards is empty, so Pick turns down every key.
            if (_cards.Count == 0)
            {
                // Nothing to show.
                return;
            }

            // A null bringUp keeps the earlier pick. Pick relies on this: it sets _pickedKey and
            // then presents with null.
            if (bringUp != null)
            {
                _pickedKey = bringUp;
            }

            // A picked reminder stays on show for as long as it is in the list.
            ReminderCard showing = _cards.FirstOrDefault(c => c.Subject.Key == _pickedKey);
            if (showing == null)
            {
                _pickedKey = null;
                showing = _cards[0];
            }

            _showing = showing;
            DrawCard(showing, now, working?.Invoke(showing));
            DrawOthers(showing, now);
        }

        /// <summary>
        /// Fills the box with what the shown card is about.
        /// </summary>
        private void DrawCard(ReminderCard card, DateTime now, string working)
        {
            ReminderSubject s = card.Subject;
            bool allDay = s.Kind == ReminderKind.AllDay;
            Tone(card.Stage, out Brush bandBrush, out Brush ink, out Brush bar);

            band.Background = bandBrush;
            stageLabel.Foreground = ink;
            clockNow.Foreground = ink;
            countText.Foreground = ink;
            captionText.Foreground = ink;
            barFill.Background = bar;

            stageLabel.Text = allDay ? "All day" : ReminderText.StageLabel(s, card.Stage);
            clockNow.Text = now.ToString("t", CultureInfo.CurrentCulture);

            if (allDay)
            {
                countText.Text = ReminderText.DayWord(s, now);
                captionText.Text = string.Empty;
                SetBar(0);
            }
            else
            {
                // Only an appointment past its time counts minutes past. Every other
                // stage counts down to what is left.
                countText.Text = card.Stage == ReminderStage.Late && s.Kind == ReminderKind.Appointment
                    ? ReminderClock.MinutesPast(card.Left)
                    : ReminderClock.Countdown(card.Left);
                captionText.Text = ReminderText.Caption(s, card.Stage);
                SetBar(ReminderClock.Fraction(s, now));
            }

            // Past 7 characters the count drops from 40 to 26 points, and the caption's bottom
            // margin drops from 9 to 5 with it.
            countText.FontSize = countText.Text.Length > 7 ? 26 : 40;
            captionText.Margin = new Thickness(10, 0, 0, countText.Text.Length > 7 ? 5 : 9);

            titleText.Text = s.Title;
            detailsText.Text = ReminderText.Details(s);

            string journey = ReminderText.Journey(s, card.Stage, now);
            journeyText.Text = journey ?? string.Empty;
            journeyRow.Visibility = journey == null ? Visibility.Collapsed : Visibility.Visible;

            nowText.Text = working ?? string.Empty;
            nowRow.Visibility = working == null ? Visibility.Collapsed : Visibility.Visible;
            stopTimerButton.Visibility = working == null ? Visibility.Collapsed : Visibility.Visible;

            string action = ReminderText.Action(s, card.Stage);
            // Content is reassigned only when the text differs, so a refresh with the same action
            // leaves the button as it is.
            if (!Equals(primaryButton.Content, action))
            {
                primaryButton.Content = action;
            }

            string hint = ActionHint(card);
            hintText.Text = hint ?? string.Empty;
            hintText.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;

            // The list passed includes the shown card's own subject as well as the others.
            string then = ReminderText.Then(s, _cards.Select(c => c.Subject));
            thenText.Text = then ?? string.Empty;
            thenRow.Visibility = then == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The hint saying when a dismissed reminder comes back; none for an all-day
        /// reminder or one that is due now.
        /// </summary>
        private static string ActionHint(ReminderCard card)
        {
            if (card.Subject.Kind == ReminderKind.AllDay || card.Stage == ReminderStage.TimeToGo)
            {
                return null;
            }

            // A reminder still coming up comes back at the getting-ready stage. Meetings at
            // later stages come back at their start, and other kinds get no hint.
            if (card.Stage == ReminderStage.ComingUp)
            {
                return "It comes back when it is time to get ready.";
            }

            return card.Subject.Kind == ReminderKind.Appointment || card.Subject.Kind == ReminderKind.Online
                ? "It comes back when it is time."
                : null;
        }

        /// <summary>
        /// Lists the other reminders beneath the box, at most MostRows of them, with a
        /// line counting the rest. The rows are built again only when the list changes;
        /// their countdowns are brought up to date each time.
        /// </summary>
        private void DrawOthers(ReminderCard showing, DateTime now)
        {
            // This is a reference comparison. Only the very card instance on show is left out,
            // even if another card shares its key.
            List<ReminderCard> others = _cards.Where(c => c != showing).ToList();
            if (others.Count == 0)
            {
                othersPanel.Visibility = Visibility.Collapsed;
                if (_rowsFor.Length > 0)
                {
                    _rowsFor = string.Empty;
                    othersList.Children.Clear();
                }

                return;
            }

            othersPanel.Visibility = Visibility.Visible;
            // The count covers every other reminder, including those beyond MostRows that are not
            // listed.
            othersHeading.Text = others.Count == 1 ? "Also due" : "Also due · " + others.Count;

            List<ReminderCard> shown = others.Take(MostRows).ToList();
            int more = others.Count - shown.Count;
            // The rebuild key is the shown keys in order plus the count left over. For example,
            // keys "a" and "b" with three more give "a\nb\n+3". The rows are rebuilt when the
            // order or membership changes, or when that count changes. The key always ends in
            // "\n+" and a number, so it is never empty once there are others, and the first call
            // always builds.
            string rows = string.Join("\n", shown.Select(c => c.Subject.Key)) + "\n+" + more;
            if (rows != _rowsFor)
            {
                _rowsFor = rows;
                othersList.Children.Clear();
                foreach (ReminderCard card in shown)
                {
                    othersList.Children.Add(NewRow(card));
                }

                if (more > 0)
                {
                    othersList.Children.Add(new TextBlock
                    {
                        Text = "and " + more + " more",
                        FontSize = 11.5,
                        Foreground = QuietInk,
                        Margin = new Thickness(6, 6, 6, 0),
                    });
                }
            }

            // The cast relies on the first shown.Count children being row buttons. The "and N
            // more" line is added after them, so it must stay last.
            for (int i = 0; i < shown.Count; i++)
            {
                UpdateRow((Button)othersList.Children[i], shown[i], now);
            }
        }

        /// <summary>
        /// One row to hold across refreshes: its countdown on the left, its title in the
        /// middle and its start time on the right, bringing that reminder up when it is
        /// clicked.
        /// </summary>
        private Button NewRow(ReminderCard card)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Typography.SetNumeralAlignment(left, FontNumeralAlignment.Tabular);

            var title = new TextBlock
            {
                FontSize = 12.5,
                Foreground = CalmInk,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(title, 1);

            var time = new TextBlock { FontSize = 11.5, Foreground = QuietInk, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(time, 2);

            grid.Children.Add(left);
            grid.Children.Add(title);
            grid.Children.Add(time);

            var row = new Button
            {
                Content = grid,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6, 5, 6, 5),
                Margin = new Thickness(0, 2, 0, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Focusable = false,
                Cursor = Cursors.Hand,
            };
            row.Click += Row_Click;
            return row;
        }

        private static void UpdateRow(Button row, ReminderCard card, DateTime now)
        {
            // The key is written on every update because rows are reused. Row_Click and PickRow
            // read it back from Tag to know which reminder to bring up.
            row.Tag = card.Subject.Key;

            var grid = (Grid)row.Content;
            var left = (TextBlock)grid.Children[0];
            var title = (TextBlock)grid.Children[1];
            var time = (TextBlock)grid.Children[2];

            // Only the ink is needed for a row; the band and bar colours are discarded.
            Tone(card.Stage, out Brush _, out Brush ink, out Brush _);
            bool allDay = card.Subject.Kind == ReminderKind.AllDay;
            left.Text = allDay
                ? ReminderText.DayWord(card.Subject, now)
                : ReminderClock.Countdown(card.Left);
            // Rows still coming up use the quiet grey for their countdown rather than the stage's
            // ink.
            left.Foreground = card.Stage == ReminderStage.ComingUp ? QuietInk : ink;
            title.Text = card.Subject.Title;
            time.Text = allDay ? "all day" : card.Subject.Start.ToString("t", CultureInfo.CurrentCulture);

            AutomationProperties.SetName(row, card.Subject.Title);
        }

        /// <summary>
        /// The colours of a stage: calm through the day, amber while getting ready and
        /// red from the last minutes on.
        /// </summary>
        private static void Tone(ReminderStage stage, out Brush bandBrush, out Brush ink, out Brush bar)
        {
            switch (stage)
            {
                case ReminderStage.GetReady:
                    bandBrush = ReadyBand;
                    ink = ReadyInk;
                    bar = ReadyBar;
                    break;
                case ReminderStage.TimeToGo:
                    bandBrush = GoBand;
                    ink = GoInk;
                    bar = GoBar;
                    break;
                default:
                    bandBrush = CalmBand;
                    ink = CalmInk;
                    bar = CalmBar;
                    break;
            }
        }

        /// <summary>
        /// Fills the bar to the share of time that is left, from 0 to 1.
        /// </summary>
        private void SetBar(double left)
        {
            // NaN counts as nothing left, and anything outside 0 to 1 is clamped. A share of 0.25
            // splits the bar into columns of 0.25* and 0.75*. At 0 the fill is hidden.
            left = double.IsNaN(left) ? 0 : Math.Max(0, Math.Min(1, left));
            barLeft.Width = new GridLength(left, GridUnitType.Star);
            barGone.Width = new GridLength(1 - left, GridUnitType.Star);
            // Hidden rather than Collapsed keeps the fill's slot in the layout while showing
            // nothing.
            barFill.Visibility = left <= 0 ? Visibility.Hidden : Visibility.Visible;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(NativePoint point);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int count);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder text, int count);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X, Y;
        }

        /// <summary>
        /// Colours that only the renderer reads, built once and frozen.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PlaceInCorner();
        }

        /// <summary>
        /// Shows the window in the corner of the screen Outlook is on. It stays
        /// invisible until the layout has settled and it has been placed once more.
        /// </summary>
        internal void ShowInCorner()
        {
            // The window is kept invisible until the deferred placement below has run. Without
            // this it could be seen at its old size or place for a moment.
            Opacity = 0;
            ScreenBounds.MoveToOutlookScreen(this);
            PlaceInCorner();

            if (!IsVisible)
            {
                Show();
            }

            // A screen with another scaling changes the window's size once it is shown,
            // so the corner is worked out again after the layout has settled.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                PlaceInCorner();
                Opacity = 1;
                ReminderTrace.Write($"Window: placed at {Left:0},{Top:0}, " +
                    $"{Width:0}x{Height:0}, scaling {VisualTreeHelper.GetDpi(this).DpiScaleX * 100:0}%.");
                ReportCorner();
                CheckItCanBeFound();
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// A moment after the window is shown, asks Windows which window is at the
        /// centre of the main button and logs whether it is this one or another, so a
        /// click that some other window takes shows up in the trace.
        /// </summary>
        private void CheckItCanBeFound()
        {
            // This is a one-shot timer: it stops itself on its first tick, 600 ms after showing.
            var later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            later.Tick += (s, e) =>
            {
                later.Stop();

                try
                {
                    // If the window has been hidden again or the button has not been laid out,
                    // there is nothing to check.
                    if (!IsVisible || primaryButton.ActualWidth <= 0)
                    {
                        return;
                    }

                    Point spot = primaryButton.PointToScreen(new Point(
                        primaryButton.ActualWidth / 2, primaryButton.ActualHeight / 2));
                    IntPtr ours = new WindowInteropHelper(this).Handle;
                    // WindowFromPoint takes screen pixels, which PointToScreen gives. The
                    // fractions are truncated by the cast.
                    IntPtr found = WindowFromPoint(new NativePoint { X = (int)spot.X, Y = (int)spot.Y });

                    if (found == ours)
                    {
                        ReminderTrace.Write("Check: Windows finds this window at the main button.");
                        return;
                    }

                    // Window text or class names longer than 119 characters are cut short in the
                    // log.
                    var name = new StringBuilder(120);
                    var cls = new StringBuilder(120);
                    GetWindowText(found, name, name.Capacity);
                    GetClassName(found, cls, cls.Capacity);
                    ReminderTrace.Write(
                        $"Check: at the main button ({spot.X:0},{spot.Y:0}) Windows finds another window, not this one: " +
                        $"\"{name}\" of class {cls}.");
                }
                catch (Exception ex)
                {
                    ReminderTrace.Write("Check: could not ask Windows what is at the main button: " + ex.Message);
                }
            };
            later.Start();
        }

        /// <summary>
        /// Puts the window at the bottom right of the work area on Outlook's screen,
        /// clear of its edges, and makes it shorter when the screen has less room than
        /// its full height.
        /// </summary>
        private void PlaceInCorner()
        {
            Rect area = ScreenBounds.OutlookWorkArea(this);

            // The height stays between 240 and FullHeight and otherwise leaves 20 to spare (10
            // above, 10 below). A 600-high work area gives 580. A 200-high one still gives 240,
            // and Top is then held at the area's top.
            double height = Math.Max(240, Math.Min(FullHeight, area.Height - 20));
            if (Math.Abs(Height - height) > 0.5)
            {
                Height = height;
            }

            // For a 1920x1040 work area at 0,0 with a 380-wide, 640-high window, this gives left
            // 1530 and top 390. Math.Max keeps the window from starting above or left of the area
            // when it is larger than the area.
            double left = Math.Max(area.Left, area.Right - Width - CornerGap);
            double top = Math.Max(area.Top, area.Bottom - height - CornerGap);
            // Left is NaN until the window is first placed. Math.Abs(NaN) > 0.5 is false, so
            // without the NaN test the first position would never be set. The 0.5 tolerance skips
            // moves that change nothing, which would otherwise raise LocationChanged and add to
            // the trace.
            if (Math.Abs(Left - left) > 0.5 || double.IsNaN(Left))
            {
                Left = left;
            }

            if (Math.Abs(Top - top) > 0.5 || double.IsNaN(Top))
            {
                Top = top;
            }
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);

            // The DPI change resizes the window. Deferring until Loaded priority lets the new size
            // settle before the corner is worked out again.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                PlaceInCorner();
                ReportCorner();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Tells the corner stack how much room, in pixels, this window takes at the
        /// bottom of the screen; nothing while it is hidden or not yet laid out.
        /// </summary>
        private void ReportCorner()
        {
            // Before the first layout ActualHeight is 0, so zero room is reported rather than just
            // the gap and margin.
            if (!IsVisible || rootBorder.ActualHeight <= 0)
            {
                CornerStack.SetReminder(0);
                return;
            }

            double scale = VisualTreeHelper.GetDpi(this).DpiScaleY;
            // The window reports its room in device pixels: the gap below it, the border's bottom
            // margin and the border's height, scaled by the vertical DPI. For example, (10 + 10 +
            // 620) × 1.5 = 960 at 150%.
            CornerStack.SetReminder((int)Math.Round(
                (ReminderWindow.CornerGap + rootBorder.Margin.Bottom + rootBorder.ActualHeight) * scale));
        }

        /// <summary>
        /// Passes a request for the reminder on show to the owner.
        /// </summary>
        private void Ask(ReminderRequest request)
        {
            // Nothing is raised before the first card has been presented.
            if (_showing != null)
            {
                Requested?.Invoke(this, new ReminderRequestEventArgs(request, _showing));
            }
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            Ask(ReminderRequest.Act);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Ask(ReminderRequest.Dismiss);
        }

        private void StopTimer_Click(object sender, RoutedEventArgs e)
        {
            Ask(ReminderRequest.StopTimer);
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            Ask(ReminderRequest.OpenInOutlook);
        }

        private void DayPlan_Click(object sender, RoutedEventArgs e)
        {
            Ask(ReminderRequest.ShowInDayPlan);
        }

        private void DismissAll_Click(object sender, RoutedEventArgs e)
        {
            Ask(ReminderRequest.DismissAll);
        }

        private void Row_Click(object sender, RoutedEventArgs e)
        {
            Pick((sender as FrameworkElement)?.Tag as string);
        }

        /// <summary>
        /// Brings a reminder up from the list, if it is still among the cards.
        /// </summary>
        internal void Pick(string key)
        {
            // A key not among the current cards is ignored, so a stale row or index cannot bring
            // up a reminder that has gone.
            if (key == null || !_cards.Any(c => c.Subject.Key == key))
            {
                return;
            }

            _pickedKey = key;
            Present(_cards, _now, null, _working);
        }

        internal void PressPrimary()
        {
            Ask(ReminderRequest.Act);
        }

        internal void PressDismiss()
        {
            Ask(ReminderRequest.Dismiss);
        }

        internal void PressDismissAll()
        {
            Ask(ReminderRequest.DismissAll);
        }

        /// <summary>
        /// Brings up the reminder in the given row of the list.
        /// </summary>
        internal void PickRow(int index)
        {
            // An index that lands on the "and N more" line finds a null Tag, so Pick ignores it.
            if (index >= 0 && index < othersList.Children.Count)
            {
                Pick((othersList.Children[index] as FrameworkElement)?.Tag as string);
            }
        }
    }
}
