using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace MyPA.Mail.View {
    /// <summary>One row of the search box's suggestion list.</summary>
    internal sealed class MailSuggestion {
        public MailSuggestion(string section, string glyph, string text, string detail, Action apply) {
            Section = section; Glyph = glyph; Text = text; Detail = detail; Apply = apply;
        }
        public string Section { get; }
        public string Glyph { get; }
        public string Text { get; }
        public string Detail { get; }
        public Action Apply { get; }
        public bool StartsSection { get; set; }
        public Visibility SectionVisibility => StartsSection ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A search kept on the screen after it has run — pressing it runs the same search again.</summary>
    internal sealed class MailSearchButton {
        public MailSearchButton(string query, string label, bool isOpen) {
            Query = query; Label = label; IsOpen = isOpen;
        }
        public string Query { get; }
        public string Label { get; }
        public bool IsOpen { get; }
        public string Tooltip => "Search: " + Query;
    }

    /// <summary>
    /// The Mail View's one search box: a text box with a popup of suggestions taken from the
    /// view model. Enter picks the highlighted suggestion or runs the search; Escape closes the
    /// suggestions or clears the search.
    /// </summary>
    public partial class MailSearchBox : UserControl {
        // Native mouse presses on the owner window, in its client area and on its title bar.
        private const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207;
        private const int WM_NCLBUTTONDOWN = 0x00A1, WM_NCRBUTTONDOWN = 0x00A4;
        private Window _window;
        private HwndSource _source;
        private ListBoxItem _pressed;
        private bool _showPending;

        /// <summary>Places the suggestions only above the box, its left edges lined up, never flipped below.</summary>
        public static readonly System.Windows.Controls.Primitives.CustomPopupPlacementCallback AboveOnly =
            (popupSize, targetSize, offset) => new[] {
                new System.Windows.Controls.Primitives.CustomPopupPlacement(new Point(0, -popupSize.Height),
                    System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal)
            };

        public MailSearchBox() {
            InitializeComponent();
            if (DataContext is MailViewViewModel seeded) Hook(seeded);
            DataContextChanged += (s, e) => {
                if (e.OldValue is MailViewViewModel old) old.Suggestions.CollectionChanged -= Suggestions_Changed;
                if (e.NewValue is MailViewViewModel model) Hook(model);
            };
            Loaded += (s, e) => WatchWindow(Window.GetWindow(this));
            Unloaded += (s, e) => WatchWindow(null);
            IsVisibleChanged += (s, e) => { if (!IsVisible) Close(); };
        }

        private MailViewViewModel Model => DataContext as MailViewViewModel;

        private void Hook(MailViewViewModel model) {
            model.Suggestions.CollectionChanged += Suggestions_Changed;
        }

        private void Suggestions_Changed(object sender, NotifyCollectionChangedEventArgs e) {
            // Many collection changes in a row, such as a clear followed by adds, lead to one
            // show, queued at DataBind priority so the list's items are in place before it runs.
            if (_showPending) return;
            _showPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => {
                _showPending = false;
                ShowSuggestions();
            }));
        }

        /// <summary>Follows the owner window: the suggestions close when it loses activation, or
        /// when a native mouse press lands anywhere outside the box.</summary>
        private void WatchWindow(Window window) {
            // Loaded can come again for the same window, and without this check the message hook
            // would be added twice.
            if (ReferenceEquals(_window, window)) return;
            if (_window != null) {
                _window.Deactivated -= Window_Deactivated;
                _source?.RemoveHook(WindowMessage);
                _source = null;
            }
            _window = window;
            if (_window != null) {
                _window.Deactivated += Window_Deactivated;
                // The hook sees the owner window's own native messages, including title-bar
                // presses that WPF mouse events never report.
                _source = PresentationSource.FromVisual(_window) as HwndSource;
                _source?.AddHook(WindowMessage);
            }
        }

        private IntPtr WindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            switch (msg) {
                case WM_NCLBUTTONDOWN:
                case WM_NCRBUTTONDOWN:
                case WM_LBUTTONDOWN:
                case WM_RBUTTONDOWN:
                case WM_MBUTTONDOWN:
                    // A click on the suggestion list itself goes to its own popup window and never gets here.
                    if (SuggestionPopup.IsOpen && !InBox()) Close();
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>Whether the pointer is over the box itself — a click there goes to the box.</summary>
        private bool InBox() {
            Point point = Mouse.GetPosition(Frame);
            // The point is in Frame's coordinates, so anything from 0 up to, but not including,
            // the width and height is inside the box.
            return point.X >= 0 && point.Y >= 0 && point.X < Frame.ActualWidth && point.Y < Frame.ActualHeight;
        }

        private void Window_Deactivated(object sender, EventArgs e) => Close();

        private void Close() {
            if (SuggestionPopup.IsOpen) SuggestionPopup.IsOpen = false;
            _pressed = null;
        }

        /// <summary>Puts the keyboard into the box and selects what it holds.</summary>
        public void FocusBox() {
            Box.Focus(); Box.SelectAll();
        }

        private void ShowSuggestions() {
            MailViewViewModel model = Model;
            bool open = Box.IsKeyboardFocused && IsVisible && model != null && model.Suggestions.Count > 0;
            if (open) WatchWindow(Window.GetWindow(this));
            if (SuggestionPopup.IsOpen != open) SuggestionPopup.IsOpen = open;
            // Each time it is shown, nothing is highlighted, so Enter runs the typed search until
            // Down picks a row.
            SuggestionList.SelectedIndex = -1;
        }

        private void Box_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            // With no previous focus, such as when the window itself activates, no suggestions
            // open.
            if (e.OldFocus == null) return; // focus from nowhere opens no suggestions
            Model?.RefreshSuggestions();
            ShowSuggestions();
        }

        private void Box_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            Close();
        }

        /// <summary>A click on the already-focused box reopens the suggestions it had closed.</summary>
        private void Box_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (!Box.IsKeyboardFocused || SuggestionPopup.IsOpen) return; // the GotFocus handler covers the fresh click
            Model?.RefreshSuggestions();
            ShowSuggestions();
        }

        private void Box_PreviewKeyDown(object sender, KeyEventArgs e) {
            MailViewViewModel model = Model;
            if (model == null) return;
            bool open = SuggestionPopup.IsOpen && SuggestionList.Items.Count > 0;
            switch (e.Key) {
                case Key.Down when open:
                    // Down stops at the last row; Up can go back to -1, which means no row is
                    // highlighted.
                    SuggestionList.SelectedIndex = Math.Min(SuggestionList.Items.Count - 1, SuggestionList.SelectedIndex + 1);
                    SuggestionList.ScrollIntoView(SuggestionList.SelectedItem);
                    e.Handled = true; break;
                case Key.Up when open:
                    SuggestionList.SelectedIndex = Math.Max(-1, SuggestionList.SelectedIndex - 1);
                    e.Handled = true; break;
                case Key.Enter:
                    if (open && SuggestionList.SelectedItem is MailSuggestion picked) Pick(picked);
                    else { Close(); model.SearchNow(); }
                    e.Handled = true; break;
                case Key.Escape:
                    // Escape works in two steps: the first closes the suggestions, the next clears
                    // the search.
                    if (SuggestionPopup.IsOpen) Close(); else model.ClearSearch();
                    e.Handled = true; break;
            }
        }

        private void SuggestionList_MouseDown(object sender, MouseButtonEventArgs e) {
            _pressed = RowAt(e.OriginalSource);
            // Handling the press keeps the list from taking the selection or the focus, so Enter
            // and the arrow keys still reach the box.
            if (_pressed != null) e.Handled = true; // keep the box's own focus through the press
        }

        private void SuggestionList_MouseUp(object sender, MouseButtonEventArgs e) {
            ListBoxItem row = RowAt(e.OriginalSource);
            // A press on one row released on another picks nothing.
            bool same = row != null && row == _pressed;
            _pressed = null;
            if (!same) return;
            e.Handled = true;
            // Choose by the row the full click began and ended on.
            if (row.DataContext is MailSuggestion suggestion) Pick(suggestion);
        }

        private ListBoxItem RowAt(object source) {
            if (!(source is DependencyObject d)) return null;
            return ItemsControl.ContainerFromElement(SuggestionList, d) as ListBoxItem;
        }

        /// <summary>Applies a suggestion and leaves the box focused, with the caret at the end of what it holds.</summary>
        private void Pick(MailSuggestion suggestion) {
            // The popup closes before the suggestion runs, because the suggestion may change the
            // suggestion list and open it again.
            Close();
            suggestion.Apply?.Invoke();
            Box.Focus();
            Box.CaretIndex = Box.Text.Length;
        }

        private void Clear_Click(object sender, RoutedEventArgs e) {
            Model?.ClearSearch();
            Box.Focus();
        }
    }
}
