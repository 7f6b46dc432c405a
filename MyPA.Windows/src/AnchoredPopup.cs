using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MyPACore;
using Visual = System.Windows.Media.Visual;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;

namespace MyPA
{
    /// <summary>
    /// A small white box that opens under the control a person has just pressed and closes when
    /// they have picked something, said no, or clicked anywhere else.
    ///
    /// The box comes from <see cref="For"/>, one for each content, and its <see cref="Popup"/> is
    /// made once and kept, so each open reuses the same window.
    /// </summary>
    public sealed class AnchoredPopup
    {
        /// <summary>
        /// Every box there is, keyed by its own content.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, AnchoredPopup> ByContent = new ConditionalWeakTable<FrameworkElement, AnchoredPopup>();

        /// <summary>
        /// What is open over each window, so another can be put away rather than both being there.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, Showing> ByWindow = new ConditionalWeakTable<Window, Showing>();

        /// <summary>
        /// The box that is open over a window, if there is one.
        /// </summary>
        public static AnchoredPopup ShowingOver(Window window)
        {
            return window != null && ByWindow.TryGetValue(window, out var showing) ? showing.Current : null;
        }

        private static readonly IntPtr HwndTopmost = new IntPtr(-1);
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;
        private const int DwmWindowCornerPreference = 33;
        private const int DwmCornerRound = 2;
        private const int GclStyle = -26;
        private const long CsDropShadow = 0x00020000;
        private const int SwHide = 0;
        private const int SwShowNoActivate = 4;
        private const uint GwHwndPrev = 3;
        private const uint GwOwner = 4;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hwnd, int command);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
        private static extern IntPtr GetClassLongPtr64(IntPtr hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClassLongW")]
        private static extern uint GetClassLong32(IntPtr hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
        private static extern IntPtr SetClassLongPtr64(IntPtr hwnd, int index, IntPtr value);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetClassLongW")]
        private static extern uint SetClassLong32(IntPtr hwnd, int index, uint value);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out Rect32 rect);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hwnd, uint command);

        private struct Rect32
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private sealed class Showing
        {
            public AnchoredPopup Current;
        }

        private readonly Window _owner;
        private readonly Popup _popup;
        private readonly Border _frame;
        private PopupPlacement _placement;
        private bool _nudge;

        private FrameworkElement _anchor;
        private System.Action _closed;

        /// <summary>
        /// True from the moment <see cref="Show"/> is asked until the box has gone, which is
        /// what a second press on the control it came from is asking about.
        /// </summary>
        private bool _showing;

        /// <summary>
        /// Where it last closed and when, so that a press landing straight back on the same
        /// control does not reopen it at once.
        /// </summary>
        private FrameworkElement _closedAnchor;
        /// <summary>
        /// Starts a second in the past so the first press after start-up is never taken as the one
        /// that closed it.
        /// </summary>
        private int _closedAt = Environment.TickCount - 1000;

        /// <summary>
        /// Its window: kept once made, so it is still there when the box is next opened.
        /// </summary>
        private IntPtr _hwnd;

        private AnchoredPopup(Window owner, FrameworkElement content)
        {
            _owner = owner;
            _frame = new Border
            {
                Background = Brushes.White,
                BorderBrush = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0xD9, 0xDC, 0xE1))),
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true,
                Child = content,
                UseLayoutRounding = true
            };
            TextOptions.SetTextFormattingMode(_frame, TextFormattingMode.Display);

            _popup = new Popup
            {
                Child = _frame,
                StaysOpen = true,
                AllowsTransparency = false,
                PopupAnimation = PopupAnimation.None,
                Focusable = false
            };
            // Used only for Custom placement, which Show picks for any placement other than Below.
            _popup.CustomPopupPlacementCallback = PlaceAgainst;
            _popup.Opened += (s, e) => DressWindow();
            // The handle is dropped because the owner's closing ends the popup's window; a later
            // Show then makes a new one.
            _owner.Closed += (s, e) =>
            {
                Close("its window closed");
                _popup.IsOpen = false;
                _hwnd = IntPtr.Zero;
            };
        }

        /// <summary>
        /// The box for some content, made once and kept.
        /// </summary>
        public static AnchoredPopup For(Window window, FrameworkElement content)
        {
            return window == null || content == null
                ? null
                : ByContent.GetValue(content, c => new AnchoredPopup(window, c));
        }

        public Popup Popup => _popup;

        /// <summary>
        /// What it is showing now: none when the box is closed.
        /// </summary>
        public FrameworkElement Content => _showing ? _frame.Child as FrameworkElement : null;

        public bool IsOpen => _showing;

        /// <summary>
        /// Under <paramref name="anchor"/> when there is one that is actually on screen; otherwise
        /// centred over the window it is shown from.
        /// </summary>
        public bool Show(FrameworkElement anchor, FrameworkElement content, System.Action closed = null, PopupPlacement placement = PopupPlacement.Below)
        {
            if (content == null) return false;
            PopupTrace.Write($"Show {PopupTrace.Describe(content)} for {PopupTrace.Describe(anchor)}{(anchor == null ? string.Empty : anchor.IsVisible ? " (visible)" : " (NOT visible)")}{(_showing ? ", already showing for " + PopupTrace.Describe(_anchor) : string.Empty)}, {placement}");
            // A second press on the control that opened this box is a "close".
            if (_showing && anchor != null && anchor == _anchor)
            {
                PopupTrace.Write("  second press on the same anchor: closing instead");
                Close();
                return false;
            }
            // A press on the control it has just closed on is the one that closed it, not a new open.
            if (anchor != null && anchor == _closedAnchor && Environment.TickCount - _closedAt < 300)
            {
                PopupTrace.Write($"  refused: it closed on this anchor {Environment.TickCount - _closedAt} ms ago");
                return false;
            }
            try
            {
                // Closing first unhooks the previous anchor and runs the previous closed action
                // before this open takes them over.
                Close();
                // One box over a window at a time.
                var showing = ByWindow.GetValue(_owner, _ => new Showing());
                // Only one box per window is tracked, so another box over the same window is
                // closed before this one is recorded.
                if (showing.Current != null && showing.Current != this)
                    showing.Current.Close();
                showing.Current = this;

                // Detached from wherever it was before, so one box serves all of them.
                if (_frame.Child != content)
                {
                    // A WPF element can have only one logical parent, so content still held by
                    // another box's frame must be taken out first.
                    if (content.Parent is Border oldFrame)
                        oldFrame.Child = null;
                    _frame.Child = content;
                }

                if (anchor != null && anchor.IsVisible)
                {
                    _anchor = anchor;
                    _anchor.DataContextChanged += Anchor_DataContextChanged;
                    _anchor.IsVisibleChanged += Anchor_IsVisibleChanged;
                    _placement = placement;
                    if (placement == PopupPlacement.Below)
                        Place(anchor, PlacementMode.Bottom, 0, 4);
                    else
                        Place(anchor, PlacementMode.Custom, 0, 0);
                }
                else
                    Place(_owner, PlacementMode.Center, 0, 0);

                _closed = closed;
                _showing = true;
                // Its window gone: the popup is closed so that opening it makes a new one.
                if (_hwnd != IntPtr.Zero && !IsWindow(_hwnd))
                {
                    PopupTrace.Write("  its window had gone: making a new one");
                    _hwnd = IntPtr.Zero;
                    _popup.IsOpen = false;
                }
                // When the popup was hidden with ShowWindow rather than closed, IsOpen is still
                // true and setting it again would do nothing.
                if (!_popup.IsOpen)
                    _popup.IsOpen = true;
                else if (_hwnd != IntPtr.Zero)
                    // The kept window was only hidden: it is brought back to the front.
                    BringToFront();

                // A press outside the box and outside the control that opened it closes it.
                ClickAway.Watch(this, _frame, () => _anchor, () => Close("a click away"));
                // These handlers are removed in Close; because Show always calls Close first, each
                // is attached only once.
                _owner.Deactivated += Owner_Moved;
                _owner.LocationChanged += Owner_Moved;
                _owner.SizeChanged += Owner_Sized;
                // Focus after it has been laid out, so that Escape and Enter reach the content.
                _owner.Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
                {
                    if (_showing && _frame.Child == content)
                        content.Focus();
                }));
                PopupTrace.Write($"  shown{(_hwnd == IntPtr.Zero ? " (new window)" : string.Empty)}");
                var traceAnchor = anchor;
                _owner.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new System.Action(() => TracePlacement(content, traceAnchor)));
                return true;
            }
            catch (Exception ex)
            {
                PopupTrace.Write($"  FAILED: {ex}");
                Logger.LogError("Could not open a popup.", ex);
                return false;
            }
        }

        /// <summary>Closes it and says why, for telling afterwards what closed a box and when.</summary>
        public void Close() => Close("asked");

        private void Close(string why)
        {
            if (!_showing) return;
            _showing = false;
            PopupTrace.Write($"Close {PopupTrace.Describe(_frame.Child)}: {why}");
            // Cleared only when it still points here, so closing an older box does not forget a
            // newer one over the same window.
            if (ByWindow.TryGetValue(_owner, out var showing) && showing.Current == this)
                showing.Current = null;
            ClickAway.Unwatch(this);
            _owner.Deactivated -= Owner_Moved;
            _owner.LocationChanged -= Owner_Moved;
            _owner.SizeChanged -= Owner_Sized;
            // Focus that was in the box goes back to the owner's window.
            if (_frame.IsKeyboardFocusWithin)
                _owner.Focus();
            // The window is kept (hidden) rather than closed.
            if (_hwnd != IntPtr.Zero)
                ShowWindow(_hwnd, SwHide);
            else
                _popup.IsOpen = false;
            // Recorded before ReleaseAnchor sets _anchor to null.
            _closedAnchor = _anchor;
            _closedAt = Environment.TickCount;
            ReleaseAnchor();
            // Cleared before invoking so a callback that shows the box again is not wiped or run
            // twice.
            var closed = _closed;
            _closed = null;
            closed?.Invoke();
        }

        /// <summary>Gives the popup's new window rounded corners and the system shadow.</summary>
        private void DressWindow()
        {
            try
            {
                // Opened fires on every real open; for a window already dressed the handle is
                // unchanged and nothing is redone.
                if (!(PresentationSource.FromVisual(_frame) is HwndSource source) || source.Handle == _hwnd)
                    return;

                var hwnd = source.Handle;
                _hwnd = hwnd;

                var corner = DwmCornerRound;
                var rounded = DwmSetWindowAttribute(hwnd, DwmWindowCornerPreference, ref corner, sizeof(int)) == 0;
                if (rounded)
                    _frame.BorderThickness = new Thickness(0);
                var style = GetClassLongPtr(hwnd, GclStyle).ToInt64();
                SetClassLongPtr(hwnd, GclStyle, new IntPtr(style | CsDropShadow));
                // The hide-then-show makes the new class style, and with it the shadow, take
                // effect on a window already showing.
                ShowWindow(hwnd, SwHide);
                ShowWindow(hwnd, SwShowNoActivate);
                BringToFront();
                Logger.LogVerbose("Popup window dressed: " + (rounded ? "rounded by Windows" : "square") + ", with the system shadow.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not give a popup its corners and shadow.", ex);
            }
        }

        private void BringToFront()
        {
            SetWindowPos(_hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoActivate | SwpNoMove | SwpNoSize | SwpShowWindow);
        }

        private static IntPtr GetClassLongPtr(IntPtr hwnd, int index)
        {
            // The Ptr entry points exist only in 64-bit user32, so 32-bit processes use the plain
            // Long calls.
            return IntPtr.Size == 8 ? GetClassLongPtr64(hwnd, index) : new IntPtr(GetClassLong32(hwnd, index));
        }

        private static void SetClassLongPtr(IntPtr hwnd, int index, IntPtr value)
        {
            if (IntPtr.Size == 8)
                SetClassLongPtr64(hwnd, index, value);
            else
                SetClassLong32(hwnd, index, (uint)value.ToInt64());
        }


        private void Place(UIElement target, PlacementMode mode, double x, double y)
        {
            _popup.PlacementTarget = target;
            _popup.Placement = mode;
            // The offset is nudged by a fraction on successive opens so the Popup places itself
            // afresh each time.
            _nudge = !_nudge;
            // Alternating 0.01 and 0 keeps every open's offset different from the last, and too
            // small to see.
            _popup.HorizontalOffset = x + (_nudge ? 0.01 : 0);
            _popup.VerticalOffset = y;
        }

        private void TracePlacement(FrameworkElement content, FrameworkElement anchor)
        {
            try
            {
                // The box may have been put away by now - there is nothing left to report on.
                if (!_showing || _frame.Child != content)
                    return;
                var window = "no window";
                if (_hwnd != IntPtr.Zero && GetWindowRect(_hwnd, out var rect))
                {
                    window = $"window at {rect.Left},{rect.Top} size {rect.Right - rect.Left}x{rect.Bottom - rect.Top}"
                           + (IsWindowVisible(_hwnd) ? ", visible" : ", HIDDEN")
                           + (GetWindow(_hwnd, GwHwndPrev) == IntPtr.Zero ? ", top of the order" : string.Empty);
                    var owner = GetWindow(_hwnd, GwOwner);
                    window += owner == new System.Windows.Interop.WindowInteropHelper(_owner).Handle
                        ? ", owned by its window"
                        : owner == IntPtr.Zero ? ", owned by nothing" : ", owned by another window " + owner.ToString("X");
                }
                else if (_hwnd != IntPtr.Zero) window += " (its window " + _hwnd.ToString("X") + (IsWindow(_hwnd) ? " is there" : " has gone") + ")";

                var anchored = "no anchor";
                if (anchor != null && anchor.IsVisible
                    && PresentationSource.FromVisual(anchor) != null)
                {
                    var top = anchor.PointToScreen(new Point(0, 0));
                    var anchorDpi = VisualTreeHelper.GetDpi(anchor);
                    anchored = $"anchor at {(int)top.X},{(int)top.Y} ({(int)(anchorDpi.DpiScaleX * 100)}%)";
                }
                PopupTrace.Write($"  placed: {window}; {anchored}; content {(int)content.ActualWidth}x{(int)content.ActualHeight}{(content.IsVisible ? string.Empty : ", content NOT visible")}");
            }
            catch (Exception ex) { PopupTrace.Write($"  placed: could not tell - {ex.Message}"); }
        }

        private void Owner_Moved(object sender, EventArgs e) => Close("the window moved or lost focus");

        private void Owner_Sized(object sender, SizeChangedEventArgs e)
        {
            // The Popup never places itself again while its own offset is unchanged.
            _nudge = !_nudge;
            // Toggling +0.01 and -0.01 keeps the offset within 0.01 of where Place put it, however
            // many resizes come.
            _popup.HorizontalOffset += _nudge ? 0.01 : -0.01;
        }

        private CustomPopupPlacement[] PlaceAgainst(Size popupSize, Size targetSize, Point offset)
        {
            // The first entry puts it to the left with a 4-pixel gap, the second to the right; WPF
            // takes the second when the first would not fit on screen.
            if (_placement == PopupPlacement.Beside)
            {
                return new[]
                {
                    new CustomPopupPlacement(new Point(-popupSize.Width - 4, 0), PopupPrimaryAxis.Horizontal),
                    new CustomPopupPlacement(new Point(targetSize.Width + 4, 0), PopupPrimaryAxis.Horizontal),
                };
            }

            return new[] { new CustomPopupPlacement(new Point(0, targetSize.Height + 4), PopupPrimaryAxis.None) };
        }

        private void Anchor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => Close("its anchor now shows something else");

        private void Anchor_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue) Close("its anchor was hidden");
        }

        private void ReleaseAnchor()
        {
            if (_anchor == null) return;
            _anchor.DataContextChanged -= Anchor_DataContextChanged;
            _anchor.IsVisibleChanged -= Anchor_IsVisibleChanged;
            _anchor = null;
        }
    }

    /// <summary>
    /// Closes watched popups on a press that lands neither inside their content nor inside the
    /// control that opened them.
    /// </summary>
    internal static class ClickAway
    {
        /// <summary>
        /// Thread-static because mouse events arrive on each UI thread's own dispatcher, so each
        /// thread keeps its own list.
        /// </summary>
        [ThreadStatic] private static Dictionary<object, (DependencyObject Content, Func<DependencyObject> Opener, Action Close)> _watched;
        private static Dictionary<object, (DependencyObject Content, Func<DependencyObject> Opener, Action Close)> Watched => _watched ?? (_watched = new Dictionary<object, (DependencyObject Content, Func<DependencyObject> Opener, Action Close)>());
        private static readonly object RegisterGate = new object();
        private static bool _registered;
        [ThreadStatic] private static int _lastTimestamp;

        public static void Watch(object key, DependencyObject content, Func<DependencyObject> opener, Action close)
        {
            if (key == null || content == null || close == null)
                return;
            lock (RegisterGate)
            {
                if (!_registered)
                {
                    _registered = true;
                    // The class handler is process-wide and can be registered only once, hence the
                    // lock. The final true makes it run on presses already marked handled.
                    EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(AnyMouseDown), true);
                }
            }
            Watched[key] = (content, opener, close);
        }

        public static void Unwatch(object key)
        {
            if (key != null)
                Watched.Remove(key);
        }

        /// <summary>
        /// Watches a popup while it is open, with the control it came from (its placement target
        /// unless another is given) counted as inside it.
        /// </summary>
        public static void Attach(Popup popup, Func<DependencyObject> opener = null)
        {
            if (popup == null) return;
            popup.Opened += (s, e) => Watch(popup, popup.Child, opener ?? (() => popup.PlacementTarget), () => popup.IsOpen = false);
            popup.Closed += (s, e) => Unwatch(popup);
        }

        private static void AnyMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_watched == null || _watched.Count == 0) return;
            // The same press is preview-routed once per element it passes, so it is handled once.
            if (e.Timestamp == _lastTimestamp) return;
            _lastTimestamp = e.Timestamp;
            var element = e.OriginalSource as DependencyObject;
            // The list is copied because close() takes the popup out of the dictionary while it is
            // being walked.
            foreach (var popup in Watched.ToList())
            {
                var (content, opener, close) = popup.Value;
                try
                {
                    if (IsWithin(element, content))
                        continue;
                    if (opener != null && opener() is DependencyObject opened && IsWithin(element, opened))
                        continue;
                    close();
                }
                catch (Exception ex)
                {
                    // One popup that can no longer be asked about is no longer watched.
                    Logger.LogError("Could not close a popup on a click away.", ex);
                    Watched.Remove(popup.Key);
                }
            }
        }

        /// <summary>Whether an element is inside a subtree, walking on through each popup's content.</summary>
        public static bool IsWithin(DependencyObject element, DependencyObject root)
        {
            DependencyObject current = element;
            while (current != null)
            {
                if (current == root)
                    return true;
                // A popup's content is its own visual tree, so it is climbed out of through the popup.
                if (current is FrameworkElement frameworkElement && frameworkElement.Parent is Popup popup)
                {
                    current = popup;
                    continue;
                }
                // Elements that are not visuals, such as content elements inside text, have no
                // visual parent and are climbed through the logical tree.
                var parent = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : null;
                if (parent == null)
                    parent = LogicalTreeHelper.GetParent(current);
                current = parent;
            }
            return false;
        }
    }
}
