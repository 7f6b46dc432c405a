/*
 * Shows an always-on-top countdown for a timed Outlook task, driven by a one-second
 * DispatcherTimer. While time remains, each tick subtracts a second and redraws a progress arc
 * from the elapsed share of the starting total. At zero the window switches to an expired state:
 * it recolours the ring, plays a sound once, pulses the arc and counts overtime upward with a "+"
 * prefix. It sits in the bottom-right corner of the Outlook work area above reminder popups, and
 * moves again whenever CornerStack raises Changed. Buttons or public methods pause, resume, stop
 * or complete the timer, and callers read the outcome from StoppedWork, CompletedWork and
 * PausedChanged.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Outlook = Microsoft.Office.Interop.Outlook;
using SWM = System.Windows.Media;

namespace MyPA
{
    public partial class TaskTimerWindow : ModernWindow
    {
        /// <summary>
        /// These brushes are static and frozen, so they are read-only and every window instance can
        /// share them.
        /// </summary>
        private static readonly Brush TrackExpiredBrush = CreateFrozenBrush(
            Color.FromRgb(0xF2, 0xC6, 0xC4));
        private static readonly Brush ExpiredArcBrush = CreateFrozenBrush(
            Color.FromRgb(0xD9, 0x53, 0x4F));
        private static readonly Brush ExpiredTimeBrush = CreateFrozenBrush(
            Color.FromRgb(0xB2, 0x22, 0x22));

        /// <summary>
        /// These are the centre and radius of the ring in the coordinate space of progressArc's
        /// geometry.
        /// </summary>
        private const double ArcCenter = 50.0;
        private const double ArcRadius = 45.0;

        // Source of truth for the remaining/elapsed time.
        private TimeSpan _timeLeft;
        /// <summary>
        /// This counts overtime only after expiry, and EnterExpiredState resets it to zero.
        /// </summary>
        private TimeSpan _timeElapsed;
        /// <summary>
        /// The total is clamped to at least one second, so UpdateActiveVisual never divides by
        /// zero. A zero or negative start therefore gives 1.
        /// </summary>
        private readonly double _totalSeconds;
        private readonly object _outlookItem;
        /// <summary>
        /// This flag switches each tick from counting down to counting overtime.
        /// </summary>
        private bool _timedOut;
        private bool _soundPlayed;
        private readonly System.Media.SoundPlayer _soundPlayer;
        private readonly DispatcherTimer _timer = new DispatcherTimer();

        public object OutlookItem => _outlookItem;

        public string TaskTitle => titleBlock?.Text ?? string.Empty;

        public TaskTimerWindow(TimeSpan timeLeft, string title, object outlookItem)
        {
            InitializeComponent();
            ScreenBounds.StartOnOutlookScreen(this);

            _timer.Tick += _timer_Tick;
            _timer.Interval = TimeSpan.FromSeconds(1);

            _timeLeft = timeLeft;
            // For example, a 10-minute start gives 600.
            _totalSeconds = Math.Max(1.0, timeLeft.TotalSeconds);
            _outlookItem = outlookItem;
            titleBlock.Text = title;
            timeBlock.Text = FormatTime(_timeLeft);
            // At start nothing has elapsed, so the fraction is 0 and the arc is cleared.
            UpdateActiveVisual();
            ToolTip = string.IsNullOrWhiteSpace(title) ? null : title;

            // If building the player throws, an empty player is used instead, and Play is later
            // wrapped in try/catch.
            try
            {
                _soundPlayer = new System.Media.SoundPlayer(
                    Environment.ExpandEnvironmentVariables(@"%WINDIR%\\Media\\notify.wav"));
            }
            catch
            {
                _soundPlayer = new System.Media.SoundPlayer();
            }
        }

        #region Events

        private void _timer_Tick(object sender, EventArgs e)
        {
            if (!_timedOut)
            {
                // A window started with zero or negative time expires on its first tick without
                // subtracting.
                if (_timeLeft.TotalSeconds <= 0)
                {
                    EnterExpiredState();
                    return;
                }

                // With 2 seconds left, the first tick shows 00:01 and the next tick reaches zero
                // and expires, so 00:00 is never drawn in the active colours.
                _timeLeft -= TimeSpan.FromSeconds(1);
                if (_timeLeft.TotalSeconds <= 0)
                {
                    // Fractional starts can go negative here; for example, 0.5s becomes -0.5s, so
                    // the value is clamped to zero.
                    _timeLeft = TimeSpan.Zero;
                    EnterExpiredState();
                    return;
                }

                UpdateActiveVisual();
            }
            else
            {
                _timeElapsed += TimeSpan.FromSeconds(1);
                timeBlock.Text = "+" + FormatTime(_timeElapsed);
            }
        }

        #endregion

        private void UpdateActiveVisual()
        {
            // For example, a total of 600 with 450 left gives 150 elapsed and a fraction of 0.25,
            // which is a quarter ring.
            double elapsed = _totalSeconds - _timeLeft.TotalSeconds;
            UpdateArc(elapsed / _totalSeconds);
            timeBlock.Text = FormatTime(_timeLeft);
        }

        private void EnterExpiredState()
        {
            _timedOut = true;
            _timeElapsed = TimeSpan.Zero;
            // This forces the full ring before the colours change.
            UpdateArc(1.0);
            trackRing.Stroke = TrackExpiredBrush;
            progressArc.Stroke = ExpiredArcBrush;
            timeBlock.Foreground = ExpiredTimeBrush;
            timeBlock.Text = "+" + FormatTime(TimeSpan.Zero);

            if (!_soundPlayed)
            {
                try { _soundPlayer.Play(); }
                catch { }
                _soundPlayed = true;
            }

            // Opacity fades from 1 to 0.3 and back every 1.4 seconds until the window closes.
            var pulse = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.3,
                Duration = TimeSpan.FromSeconds(0.7),
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            progressArc.BeginAnimation(UIElement.OpacityProperty, pulse);
        }

        /// <summary>
        /// Fractions at or below 0 clear the geometry. At or above 1 a full ellipse is drawn,
        /// because a single arc segment whose start and end coincide cannot describe a whole
        /// circle.
        /// </summary>
        private void UpdateArc(double fraction)
        {
            if (fraction <= 0)
            {
                progressArc.Data = null;
                return;
            }
            if (fraction >= 1)
            {
                progressArc.Data = new EllipseGeometry(
                    new Point(ArcCenter, ArcCenter), ArcRadius, ArcRadius);
                return;
            }

            // The arc starts at the top (50,5) and runs clockwise. For 0.25 it ends at 90°, which
            // is (95,50), as a small arc. For 0.75 it ends at 270°, which is (5,50), and
            // IsLargeArc becomes true.
            double degrees = fraction * 360.0;
            double radians = degrees * Math.PI / 180.0;
            var start = new Point(ArcCenter, ArcCenter - ArcRadius);
            var end = new Point(
                ArcCenter + ArcRadius * Math.Sin(radians),
                ArcCenter - ArcRadius * Math.Cos(radians));

            var figure = new SWM.PathFigure { StartPoint = start };
            figure.Segments.Add(new SWM.ArcSegment
            {
                Point = end,
                Size = new Size(ArcRadius, ArcRadius),
                IsLargeArc = degrees > 180,
                SweepDirection = SWM.SweepDirection.Clockwise
            });
            var geometry = new SWM.PathGeometry();
            geometry.Figures.Add(figure);
            progressArc.Data = geometry;
        }

        /// <summary>
        /// Negative spans show as zero. Hours appear only when the hour component is non-zero, so
        /// 1:05:03 gives "01:05:03" and 4:07 gives "04:07".
        /// </summary>
        private static string FormatTime(TimeSpan time)
        {
            if (time < TimeSpan.Zero) time = TimeSpan.Zero;
            if (time.Hours > 0)
            {
                return time.ToString(@"hh\:mm\:ss");
            }
            return time.ToString(@"mm\:ss");
        }

        /// <summary>
        /// The buttons and public methods set StoppedWork on close, and only OK and CompleteWork
        /// also set CompletedWork. Closing the window any other way leaves both unchanged.
        /// </summary>
        public bool StoppedWork { get; private set; }
        public bool CompletedWork { get; private set; }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            StoppedWork = true;
            CompletedWork = true;
            Close();
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // Keep the timer visible while the user works elsewhere; re-assert
            // z-order whenever focus leaves so the countdown stays on top.
            Topmost = true;
        }

        /// <summary>
        /// Cancel means stopped but not completed.
        /// </summary>
        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            StoppedWork = true;
            Close();
        }

        /// <summary>
        /// This matches the Cancel button, for callers outside the window.
        /// </summary>
        public void StopWork()
        {
            StoppedWork = true;
            Close();
        }

        /// <summary>
        /// This matches the OK button.
        /// </summary>
        public void CompleteWork()
        {
            StoppedWork = true;
            CompletedWork = true;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window is placed before it subscribes to CornerStack.Changed. The timer starts
            // only if SetPaused(true) has not already been called.
            PlaceInCorner();
            CornerStack.Changed += CornerStack_Changed;
            if (!IsPaused) _timer.Start();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing stops CornerStack from calling into a window that is gone.
            _timer.Stop();
            CornerStack.Changed -= CornerStack_Changed;
        }

        private void CornerStack_Changed(object sender, EventArgs e)
        {
            // The callback runs on whichever thread raised it - marshal to the
            // UI dispatcher.
            if (Dispatcher.HasShutdownStarted) return;
            // The IsLoaded check covers a window that unloads before this queued callback runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsLoaded) PlaceInCorner();
            }));
        }

        // Reminder popups sit immediately above this window. CornerStack.ReminderPixels
        // is in physical pixels while WorkArea is in DIPs, so convert it with this
        // window's DPI scale.
        private void PlaceInCorner()
        {
            var work = ScreenBounds.OutlookWorkArea(this);
            double popupHeight = 0;
            int popupPixels = CornerStack.ReminderPixels;
            if (popupPixels > 0)
                popupHeight = popupPixels / VisualTreeHelper.GetDpi(this).DpiScaleY + 10;
            // Math.Max keeps a 10-DIP margin from the left and top edges when the window is larger
            // than the space left.
            Left = Math.Max(work.Left + 10, work.Right - ActualWidth - 10);
            Top = Math.Max(work.Top + 10, work.Bottom - ActualHeight - 10 - popupHeight);
        }

        private void pauseBtn_Click(object sender, RoutedEventArgs e)
        {
            SetPaused(true);
        }

        private void resumeBtn_Click(object sender, RoutedEventArgs e)
        {
            SetPaused(false);
        }

        public bool IsPaused { get; private set; }

        public event EventHandler PausedChanged;

        /// <summary>
        /// Calls from other threads are re-queued on the dispatcher. A repeated value returns
        /// early, so PausedChanged fires only on real changes.
        /// </summary>
        public void SetPaused(bool paused)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetPaused(paused)));
                return;
            }
            if (IsPaused == paused) return;
            IsPaused = paused;
            if (paused)
                _timer.Stop();
            else
                _timer.Start();
            // Exactly one of the Pause and Resume buttons is visible at a time.
            pauseBtn.Visibility = paused ? Visibility.Collapsed : Visibility.Visible;
            resumeBtn.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
            PausedChanged?.Invoke(this, EventArgs.Empty);
        }

        private void openInspectorBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_outlookItem == null) return;
            Outlook.Inspector inspector = null;
            try
            {
                // The item is reached late-bound, so any Outlook item type that exposes
                // GetInspector works. Failures are logged instead of thrown.
                dynamic item = _outlookItem;
                inspector = item.GetInspector;
                inspector.Display(false);
                MyPA.Planning.InspectorActivation.BringToFront(inspector);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not open the timed task in Outlook.", ex);
            }
            finally
            {
                // Only the inspector obtained here is released. The item itself stays held,
                // because OutlookItem still exposes it.
                if (inspector != null && System.Runtime.InteropServices.Marshal.IsComObject(inspector))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(inspector);
                }
            }
        }

        /// <summary>
        /// Freezing makes the brush immutable, so the shared static instances above can be used
        /// from any thread.
        /// </summary>
        private static SWM.SolidColorBrush CreateFrozenBrush(Color color)
        {
            var brush = new SWM.SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
