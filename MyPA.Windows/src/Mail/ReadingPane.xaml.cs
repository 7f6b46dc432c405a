/*
 * Shows one mail message in a WPF control, either as a flow document the pane renders itself or,
 * when the View switch picks it, as the original HTML in a browser that is created the first time
 * it is needed. A view model built on the control's dispatcher raises placeholder, document and
 * page events, which the handlers here turn into viewer or browser content. Clicks go back to the
 * model, or out to a host through events that take precedence over the model's own handling when
 * someone listens. OriginalShowing decides which surface gets content, text size steps and the
 * saved zoom. The view choice and the text size live in application settings, and a static event
 * keeps every loaded pane that uses the browser on the same view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using MyPA.Contacts;
using MyPA.Mail.Compose;
using MyPA.Mail.Reader;
using MyPACore.Properties;
using Color = System.Windows.Media.Color;

namespace MyPA.Mail
{
    /// <summary>
    /// A pane in which the assistant opens a single mail message: its header, its attachments
    /// and its body, rendered or as the original.
    /// </summary>
    public partial class ReadingPane : UserControl
    {
        /// <summary>
        /// Made once in the constructor and never replaced; its events are the only source of the
        /// message's content.
        /// </summary>
        private readonly ReadingPaneViewModel _model;

        private DispatcherTimer _saveTextSize;
        /// <summary>
        /// Null until StartBrowser runs; code that touches it checks OriginalShowing first, which
        /// is false while it is null or has failed.
        /// </summary>
        private MailBrowser _browser;
        /// <summary>
        /// The last document the model delivered, even while the original was showing, so ApplyView
        /// can render it later when the reader switches back.
        /// </summary>
        private ReaderDocument _lastRead;
        /// <summary>
        /// The document last put into Viewer; when it differs from _lastRead, the viewer is behind.
        /// </summary>
        private ReaderDocument _renderedRead;

        object _hostActions;
        /// <summary>
        /// The borrowed controls now in the answer bar, so the next assignment can take exactly
        /// these back out.
        /// </summary>
        readonly List<UIElement> _hostItems = new List<UIElement>();
        /// <summary>
        /// Actions a host window lends the pane: a control, a panel, or a border around a
        /// panel. Their controls join the answer bar ahead of the read toggle.
        /// </summary>
        public object HostActions
        {
            get => _hostActions;
            set
            {
                // Earlier borrowed controls leave first, so setting the property twice never shows
                // them twice, and setting null only removes them.
                foreach (UIElement item in _hostItems)
                    AnswerBar.Items.Remove(item);
                _hostItems.Clear();
                _hostActions = value;
                if (value == null)
                    return;

                // The element whose DataContext each borrowed control keeps; for a border that is
                // the border itself, not its panel.
                FrameworkElement holder = value as FrameworkElement;
                // A Border counts only when its child is a Panel; any other value is looked at as
                // a Panel directly.
                Panel bar = value is Border border ? border.Child as Panel : value as Panel;
                if (bar == null)
                {
                    // A single control that is no panel joins whole; a value that is not a
                    // UIElement is kept but adds nothing.
                    if (value is UIElement item)
                        Join(item, holder);
                    return;
                }

                if (value is Border frame)
                    frame.Child = null;
                // The children are copied to a list first because the loop removes them, and each
                // must leave its panel before the answer bar can take it, since a WPF element has
                // only one parent.
                foreach (UIElement item in bar.Children.OfType<UIElement>().ToList())
                {
                    bar.Children.Remove(item);
                    Panel band = item as Panel;
                    // Read before the band's children are looked at, so it can be handed to them
                    // if the band is taken apart.
                    Binding binding = band == null ? null : BindingOperations.GetBinding(band, VisibilityProperty);
                    // Anything that is not a panel, or a band where at least one control has its
                    // own visibility binding, joins whole. An empty band passes the All test, so
                    // it is taken apart into nothing and disappears.
                    if (band == null ||
                        !band.Children.OfType<UIElement>().All(c =>
                            BindingOperations.GetBinding(c, VisibilityProperty) == null))
                    {
                        Join(item, holder);
                        continue;
                    }
                    // A band whose controls have no visibility binding of their own is taken
                    // apart; the band's own visibility binding goes to each of its controls.
                    foreach (UIElement child in band.Children.OfType<UIElement>().ToList())
                    {
                        band.Children.Remove(child);
                        // Without a band binding the controls join with none.
                        if (binding != null)
                            BindingOperations.SetBinding(child, VisibilityProperty, binding);
                        Join(child, holder);
                    }
                }
            }
        }

        /// <summary>
        /// Passes the answer bar to MailComposer.LogToolBar under a fixed label.
        /// </summary>
        internal void LogBarForTest()
        {
            MailComposer.LogToolBar("Reading pane bar", AnswerBar);
        }

        /// <summary>The borrowed control keeps the context the window it came from gave it.</summary>
        private void Join(UIElement item, FrameworkElement holder)
        {
            // The binding has the holder as its source, so the control follows the holder's
            // DataContext even when that changes later.
            if (item is FrameworkElement who && holder != null)
                who.SetBinding(DataContextProperty, new Binding("DataContext") { Source = holder });
            // Each item goes in where the read toggle stands, pushing it one place on; with the
            // toggle at 5, the first item lands at 5, the second at 6, so borrowed controls keep
            // their order.
            AnswerBar.Items.Insert(AnswerBar.Items.IndexOf(ReadToggleButton), item);
            _hostItems.Add(item);
        }

        public ReadingPane()
        {
            InitializeComponent();
            // The model gets this control's dispatcher to raise its events on.
            _model = new ReadingPaneViewModel(Dispatcher);
            _model.DocumentReady += Model_DocumentReady;
            _model.PlaceholderReady += Model_PlaceholderReady;
            // The relays raise the pane's own events with the pane as sender, so hosts never see
            // the model.
            _model.OriginalRequested += (s, e) => OriginalRequested?.Invoke(this, EventArgs.Empty);
            _model.ContactRequested += (s, key) => ContactRequested?.Invoke(this, key);
            _model.MessageHandled += (s, entryId) => MessageHandled?.Invoke(this, entryId);
            _model.DayPlanRequested += (s, when) => DayPlanRequested?.Invoke(this, when);
            // Bindings inside PaneFrame read the view model.
            PaneFrame.DataContext = _model;

            // Links in the rendered message are opened here.
            Viewer.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(Link_RequestNavigate));

            // The pane keeps the letter size its reader chose the last time it was open.
            RestoreTextSize();

            // The pages are fitted again whenever the viewer is resized.
            Viewer.SizeChanged += (s, e) => FitPage();
        }

        /// <summary>Fits the rendered pages to the viewer's width and zoom.</summary>
        private void FitPage()
        {
            // Called after every new document, resize and zoom change, so the pages always match
            // what the viewer shows.
            ReaderDocumentRenderer.FitPage(Viewer.Document, Viewer.ActualWidth, Viewer.Zoom);
        }

        private void RestoreTextSize()
        {
            // 100 is kept when reading the setting throws.
            double zoom = 100;
            try
            {
                zoom = Settings.Default.ReadingPaneZoom;
            }
            catch (Exception error)
            {
                Logger.LogVerbose("Could not read the reading pane's text size: " + error.Message);
            }

            // A stored value that is NaN or outside the viewer's own zoom range falls back to 100
            // rather than reaching Viewer.Zoom.
            if (double.IsNaN(zoom) || zoom < Viewer.MinZoom || zoom > Viewer.MaxZoom)
                zoom = 100;
            Viewer.Zoom = zoom;

            // Zoom changes a lot at once - every step of a slider drag - but the setting
            // needs saving only once, when the assistant has decided.
            _saveTextSize = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };
            // Every zoom change stops and starts the timer, so it ticks only after 800 ms with no
            // change, and it stops itself on that tick, giving one save per pause.
            _saveTextSize.Tick += (s, e) =>
            {
                _saveTextSize.Stop();
                try
                {
                    Settings size = Settings.Default;
                    // The zoom saved is the one of the surface in view, rounded: a browser at
                    // 112.4 is stored as 112.
                    size.ReadingPaneZoom = Math.Round(OriginalShowing ? _browser.Zoom : Viewer.Zoom);
                    size.Save();
                }
                catch (Exception error)
                {
                    Logger.LogVerbose("Could not save the reading pane's text size: " + error.Message);
                }
            };
            // The viewer's Zoom property has no plain change event, so a property descriptor
            // watches it; each change refits the pages and restarts the save timer.
            DependencyPropertyDescriptor
                .FromProperty(FlowDocumentScrollViewer.ZoomProperty, typeof(FlowDocumentScrollViewer))
                .AddValueChanged(Viewer, (s, e) => { FitPage(); _saveTextSize.Stop(); _saveTextSize.Start(); });
        }

        /// <summary>
        /// The A- and A+ buttons step the text size of the original or of the rendering,
        /// whichever is showing.
        /// </summary>
        private void SmallerText_Click(object sender, RoutedEventArgs e)
        {
            // The browser is stepped with the viewer's increment and clamped to the viewer's
            // limits, so both surfaces share one scale and one saved value.
            if (OriginalShowing)
                _browser.Zoom = Math.Max(Viewer.MinZoom, _browser.Zoom - Viewer.ZoomIncrement);
            else
                Viewer.DecreaseZoom();
        }

        private void LargerText_Click(object sender, RoutedEventArgs e)
        {
            if (OriginalShowing)
                _browser.Zoom = Math.Min(Viewer.MaxZoom, _browser.Zoom + Viewer.ZoomIncrement);
            else
                Viewer.IncreaseZoom();
        }

        /// <summary>Asks the host to reply; without a listener the pane replies itself.</summary>
        public event EventHandler<MessageReplyKind> ReplyRequested;
        public event EventHandler<MeetingResponseRequest> MeetingResponseRequested;

        /// <summary>
        /// The host gets the response to edit only when it listens and the message has an entry id;
        /// otherwise the model edits it.
        /// </summary>
        private void EditResponse(MeetingReply reply)
        {
            if (MeetingResponseRequested != null && !string.IsNullOrEmpty(_model.EntryId))
                MeetingResponseRequested(this, new MeetingResponseRequest(
                    reply, _model.EntryId, _model.StoreId));
            else
                _model.AnswerMeeting(reply, MeetingReplyMode.Edit);
        }

        /// <summary>"Open in outlook"</summary>
        public event EventHandler OriginalRequested;

        /// <summary>Fired with the key of a person the reader asks to see the contact of.</summary>
        public event EventHandler<string> ContactRequested;

        /// <summary>Fired with the Outlook id of a message the reader has handled themselves.</summary>
        public event EventHandler<string> MessageHandled;

        /// <summary>Fired with the day a meeting falls on when the reader asks for its day plan.</summary>
        public event EventHandler<DateTime> DayPlanRequested;

        public string EntryId => _model.EntryId;

        public string StoreId => _model.StoreId;

        public string Subject => _model.Subject;

        /// <summary>
        /// Shows a message: the header first, the body once it has been read.
        /// </summary>
        public void ShowMessage(string entryId, string storeId, string sender, string senderAddress,
            string subject, DateTime received, string preview, bool isRowMessage)
        {
            // The read toggle is refreshed after the model takes the new message, so it asks about
            // that message.
            _model.Show(entryId, storeId, sender, senderAddress, subject, received, preview, isRowMessage);
            RefreshReadToggle();
        }

        public void ExpectNext(string entryId, string storeId) => _model.ExpectNext(entryId, storeId);

        public void Clear() => _model.Clear();

        /// <summary>
        /// Moves the pane's own reader through one screenful.
        /// </summary>
        public bool ScrollPage(bool down)
        {
            // Only the rendered viewer's scroller moves, even while the original is in view. False
            // means nothing moved: no scroller yet, or the content fits.
            ScrollViewer scroller = FindScroller(Viewer);
            if (scroller == null || scroller.ScrollableHeight <= 0)
                return false;
            if (down)
                scroller.PageDown();
            else
                scroller.PageUp();
            return true;
        }

        private void Model_PlaceholderReady(object sender, string preview)
        {
            // In the original view the preview goes to the browser too, as HTML with one text
            // colour swapped for another and images off.
            if (OriginalShowing)
                _browser.Show(MailHtml.FromText(preview).Replace("color:#1F1F1F", "color:#9AA0A8"),
                    loadImages: false);

            // The viewer always gets the placeholder, even when hidden, so switching views never
            // shows the previous message.
            Viewer.Document = ReaderDocumentRenderer.Placeholder(preview);
            FitPage();
        }

        private void Model_DocumentReady(object sender, ReaderDocument read)
        {
            // Recorded first, so a document that arrives while the original is in view is not
            // lost; ApplyView renders it on the way back. Null clears the viewer in either view.
            _lastRead = read;
            if (OriginalShowing && read != null)
                return;
            _renderedRead = read;
            if (read == null)
            {
                Viewer.Document = null;
                return;
            }

            var watch = Stopwatch.StartNew();

            // The wait cursor is only set when nothing else owns it.
            bool waiting = Mouse.OverrideCursor == null;
            if (waiting)
                Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // A meeting with an empty body gets the plain placeholder instead of an empty
                // rendering.
                Viewer.Document = read.IsEmpty && _model.Meeting != null
                    ? ReaderDocumentRenderer.Placeholder(null)
                    : ReaderDocumentRenderer.Render(read, _model.Subject);
                FitPage();
                // A new message always starts at its top, not where the previous one was scrolled
                // to.
                FindScroller(Viewer)?.ScrollToTop();
            }
            catch
            {
                // On failure the cursor is put back before the exception goes on.
                if (waiting)
                    Mouse.OverrideCursor = null;
                throw;
            }

            // The pointer goes back once the layout is done; a slow drawing is logged.
            if (waiting)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Only the wait cursor is cleared; a cursor someone else set in the meantime
                    // stays.
                    if (Mouse.OverrideCursor == Cursors.Wait)
                        Mouse.OverrideCursor = null;
                    watch.Stop();
                    if (watch.ElapsedMilliseconds >= 30)
                        Logger.LogInfo(string.Format(
                            "Reading pane: drawing {0} block(s) took {1} ms.",
                            read.Body.Count, watch.ElapsedMilliseconds));
                }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Depth first through the visual tree, the root itself first, returning the first scroller
        /// found or null.
        /// </summary>
        private static ScrollViewer FindScroller(DependencyObject root)
        {
            if (root == null)
                return null;
            if (root is ScrollViewer viewer)
                return viewer;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                ScrollViewer found = FindScroller(VisualTreeHelper.GetChild(root, i));
                if (found != null)
                    return found;
            }
            return null;
        }

        private void Attachment_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is AttachmentChip chip)
                _model.OpenAttachment(chip);
        }

        /// <summary>
        /// Static, so one pane's choice reaches every pane subscribed to it; panes join on Loaded
        /// and leave on Unloaded.
        /// </summary>
        static event EventHandler ViewChosen;

        /// <summary>
        /// Whether the pane offers the original message beside the rendered one - the
        /// <b>View</b> switch.
        /// </summary>
        public bool UsesBrowser
        {
            get => _model.UsesBrowser;
            set
            {
                // Setting the same value again does nothing.
                if (_model.UsesBrowser == value)
                    return;
                _model.UsesBrowser = value;
                if (value)
                {
                    // Every pane follows the reader's choice while it is open.
                    Loaded += (s, e) => { ViewChosen += Pane_ViewChosen; Pane_ViewChosen(this, EventArgs.Empty); };
                    Unloaded += (s, e) => ViewChosen -= Pane_ViewChosen;
                }
                ApplyView();
            }
        }

        private void Pane_ViewChosen(object sender, EventArgs e)
        {
            _model.ShowsOriginal = Settings.Default.ReadingPaneOriginal;
            ApplyView();
        }

        /// <summary>
        /// The setting is written only when it changes; if saving fails the choice still holds in
        /// memory. The event then tells the other panes, and this pane too when it is subscribed.
        /// </summary>
        private void ChooseView(bool original)
        {
            var settings = Settings.Default;
            if (settings.ReadingPaneOriginal != original)
            {
                settings.ReadingPaneOriginal = original;
                try { settings.Save(); }
                catch (Exception error) { Logger.LogVerbose("Could not save the reading pane's view: " + error.Message); }
            }
            _model.ShowsOriginal = original;
            ApplyView();
            ViewChosen?.Invoke(this, EventArgs.Empty);
        }

        private void ViewReading_Click(object sender, RoutedEventArgs e) => ChooseView(false);
        private void ViewOriginal_Click(object sender, RoutedEventArgs e) => ChooseView(true);

        private void ApplyView()
        {
            // The switch shows only for a pane that offers the original.
            ViewSwitch.Visibility = _model.UsesBrowser ? Visibility.Visible : Visibility.Collapsed;

            // The browser is loaded the first time the original is asked for.
            if (_model.UsesBrowser && _model.ShowsOriginal)
                StartBrowser();

            bool original = OriginalShowing;
            if (_browser != null)
                _browser.View.Visibility = original ? Visibility.Visible : Visibility.Collapsed;
            // Paper follows the viewer, so it hides with it.
            Viewer.Visibility = original ? Visibility.Collapsed : Visibility.Visible;
            Paper.Visibility = Viewer.Visibility;
            ViewReadingButton.IsChecked = !original;
            ViewOriginalButton.IsChecked = original;

            // A page the model already has is shown now; one that comes later arrives through
            // Model_PageReady.
            if (original)
            {
                MailBody page = _model.Page;
                if (page != null)
                    _browser.Show(page.Html, _model.PicturesShown);
            }
            else if (_lastRead != null && _lastRead != _renderedRead)
            {
                // Only a document that arrived while the original was showing is rendered again.
                Model_DocumentReady(this, _lastRead);
            }
        }

        /// <summary>
        /// Runs once; the browser's view is added to the viewer's parent in the viewer's grid row
        /// and margin, so the two occupy the same spot and only visibility switches between them.
        /// </summary>
        private void StartBrowser()
        {
            if (_browser != null)
                return;
            _browser = new MailBrowser();
            FrameworkElement view = _browser.View;
            Grid.SetRow(view, Grid.GetRow(Viewer));
            view.Margin = Viewer.Margin;
            ((Panel)Viewer.Parent).Children.Add(view);
            // The browser starts at the viewer's zoom, so the text size carries over.
            _browser.Zoom = Viewer.Zoom;
            _browser.ZoomChanged += (s, zoom) =>
            {
                // The browser's zoom changes restart the same save timer as the viewer's.
                _saveTextSize?.Stop();
                _saveTextSize?.Start();
            };
            _browser.LinkRequested += (s, uri) =>
            {
                // For an untrusted message a link is not followed; the model tells the reader
                // links are off.
                if (_model.IsUntrusted)
                    _model.SayLinksAreOff();
                else
                    OpenLink(uri);
            };

            // Without the engine the rendered page is left in place.
            _browser.Failed += (s, e) =>
            {
                // Once failed, BrowserShowing is false, so ApplyView goes back to the rendered
                // view for good.
                view.Visibility = Visibility.Collapsed;
                Viewer.Visibility = Visibility.Visible;
                ApplyView();
            };
            // Pages that came before this point are taken from _model.Page in ApplyView instead.
            _model.PageReady += Model_PageReady;
        }

        private bool BrowserShowing => _browser != null && !_browser.IsFailed;

        private bool OriginalShowing => BrowserShowing && _model.ShowsOriginal;

        private void Model_PageReady(object sender, MailBody page)
        {
            if (!OriginalShowing)
                return;
            if (page != null)
                _browser.Show(page.Html, _model.PicturesShown);
        }

        /// <summary>
        /// The model records the choice; the browser reloads with images only when the original is
        /// in view.
        /// </summary>
        private void ShowPictures_Click(object sender, RoutedEventArgs e)
        {
            _model.ShowPictures();
            MailBody page = _model.Page;
            // Only the original shows the pictures.
            if (OriginalShowing && page != null)
                _browser.Show(page.Html, loadImages: true);
        }

        private void Recipient_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ContactChipViewModel chip)
                _model.RequestContact(chip);
        }

        private void AttachmentOpen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is AttachmentChip chip)
                _model.OpenAttachment(chip);
        }

        /// <summary>
        /// The dialog suggests the attachment's name and keeps whatever name is typed. For ".pdf"
        /// the filter reads "PDF file|*.pdf|All files|*.*"; with no extension the default filter
        /// stays. Cancel or a null result saves nothing.
        /// </summary>
        private void AttachmentSaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is AttachmentChip chip))
                return;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = chip.Name,
                Title = "Save attachment",
                OverwritePrompt = true,
                AddExtension = false
            };
            string extension = chip.Attachment.Extension;
            if (extension.Length > 0)
                dialog.Filter = extension.TrimStart('.').ToUpperInvariant() + " file|*" + extension + "|All files|*.*";
            if (dialog.ShowDialog(Window.GetWindow(this)).GetValueOrDefault())
                _model.SaveAttachmentAs(chip, dialog.FileName);
        }

        /// <summary>
        /// The dialog opens at the personal folder when that can be found, else at its default;
        /// only OK saves.
        /// </summary>
        private void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Save all the attachments into this folder";
                dialog.ShowNewFolderButton = true;
                try
                {
                    dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                catch (Exception) { }
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    _model.SaveAllAttachments(dialog.SelectedPath);
            }
        }

        private void Original_Click(object sender, RoutedEventArgs e) => _model.RequestOriginal();

        /// <summary>The assistant asks for this message to be the whole window.</summary>
        public event EventHandler PopOutRequested;

        /// <summary>
        /// Fired when the <b>Mark as Read</b> / <b>Mark as Unread</b> button is pressed;
        /// the <c>bool</c> is whether the message will be read afterwards.
        /// </summary>
        public event EventHandler<bool> MarkReadRequested;

        /// <summary>
        /// Whether the message being read is currently marked unread - or <c>null</c>
        /// while that cannot be asked, which takes its button away.
        /// </summary>
        public System.Func<bool?> UnreadState { get; set; }

        /// <summary>
        /// The button's visibility is the only state kept.
        /// </summary>
        public bool CanPopOut
        {
            get => PopOutButton.Visibility == Visibility.Visible;
            set => PopOutButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PopOut_Click(object sender, RoutedEventArgs e) => PopOutRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Asks whether that message is currently unread, so the toggle offers the change
        /// that is still open.
        /// </summary>
        private void RefreshReadToggle()
        {
            // With no MarkReadRequested listener or no UnreadState, the state counts as unknown
            // and the button is hidden.
            bool? unread = MarkReadRequested == null ? null : UnreadState?.Invoke();
            ReadToggleButton.Visibility = unread.HasValue ? Visibility.Visible : Visibility.Collapsed;
            if (!unread.HasValue)
                return;
            ReadToggleText.Text = unread.Value ? "Mark as Read" : "Mark as Unread";
            // The glyph switches together with the text.
            ReadToggleGlyph.Text = unread.Value ? "\uE8C3" : "\uE715";
        }

        /// <summary>
        /// Refreshed when the pointer arrives, so a change made elsewhere shows before the click.
        /// </summary>
        private void ReadToggle_MouseEnter(object sender, MouseEventArgs e) => RefreshReadToggle();

        /// <summary>
        /// The state is asked again at the click; an unread message is passed true, meaning it will
        /// be read afterwards. The refresh waits for Background priority, after the handlers have
        /// run.
        /// </summary>
        private void ReadToggle_Click(object sender, RoutedEventArgs e)
        {
            bool? unread = UnreadState?.Invoke();
            if (unread == null)
                return;
            MarkReadRequested?.Invoke(this, unread.Value);
            Dispatcher.BeginInvoke(new Action(RefreshReadToggle), DispatcherPriority.Background);
        }
        private void OpenInOutlook_Click(object sender, RoutedEventArgs e) => _model.RequestOriginal();

        private void Avatar_Click(object sender, RoutedEventArgs e)
        {
            if (_model.CanShowContact)
                _model.RequestContact();
        }

        private void MeetingDayPlan_Click(object sender, RoutedEventArgs e) => _model.ShowMeetingInDayPlan();

        private void MeetingRemove_Click(object sender, RoutedEventArgs e) =>
            _model.AnswerMeeting(MeetingReply.RemoveFromCalendar, MeetingReplyMode.Send);

        private void MeetingPropose_Click(object sender, RoutedEventArgs e) => _model.ProposeNewTime();

        private void MeetingAcceptProposal_Click(object sender, RoutedEventArgs e) =>
            _model.AnswerMeeting(MeetingReply.AcceptProposal, MeetingReplyMode.Send);

        /// <summary>
        /// The button's Tag picks the answer; any string other than Accept or Tentative means
        /// Decline. A fresh menu below the button offers the three ways to send it.
        /// </summary>
        private void MeetingMenu_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement button) || !(button.Tag is string answer))
                return;
            MeetingReply reply = answer == "Accept" ? MeetingReply.Accept
                : answer == "Tentative" ? MeetingReply.Tentative
                : MeetingReply.Decline;

            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            menu.Items.Add(MeetingMenuItem("Edit the response before sending…", () => EditResponse(reply)));
            menu.Items.Add(MeetingMenuItem("Send the response now", () =>
                _model.AnswerMeeting(reply, MeetingReplyMode.Send)));
            menu.Items.Add(MeetingMenuItem("Do not send a response", () =>
                _model.AnswerMeeting(reply, MeetingReplyMode.DoNotSend)));
            menu.IsOpen = true;
        }

        private static MenuItem MeetingMenuItem(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) => action();
            return item;
        }

        private void ReplyNow_Click(object sender, RoutedEventArgs e) => Reply(MessageReplyKind.Reply);
        private void ReplyAllNow_Click(object sender, RoutedEventArgs e) => Reply(MessageReplyKind.ReplyAll);
        private void ForwardNow_Click(object sender, RoutedEventArgs e) => Reply(MessageReplyKind.Forward);

        /// <summary>
        /// A host listening for replies takes them over; otherwise the model replies.
        /// </summary>
        private void Reply(MessageReplyKind kind)
        {
            if (ReplyRequested != null)
                ReplyRequested(this, kind);
            else
                _model.ReplyNow(kind);
        }

        /// <summary>
        /// Whether the three immediate-reply buttons show.
        /// </summary>
        public bool CanReply
        {
            // The getter reads only ReplyNow; the setter moves all three together.
            get => ReplyNow.Visibility == Visibility.Visible;
            set
            {
                var visibility = value ? Visibility.Visible : Visibility.Collapsed;
                ReplyNow.Visibility = visibility;
                ReplyAllNow.Visibility = visibility;
                ForwardNow.Visibility = visibility;
            }
        }

        /// <summary>
        /// The model's flag decides what a browser link does.
        /// </summary>
        public bool IsUntrusted
        {
            get => _model.IsUntrusted;
            set => _model.IsUntrusted = value;
        }

        private void Unsubscribe_Click(object sender, RoutedEventArgs e)
        {
            string link = _model.UnsubscribeLink;
            // Only an absolute address goes on; OpenLink then checks its scheme.
            if (link != null && Uri.TryCreate(link, UriKind.Absolute, out Uri uri))
                OpenLink(uri);
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Marked handled so the hyperlink does not navigate by itself.
            e.Handled = true;
            // The renderer's See-original link switches this pane to the original view when it has
            // one, else asks the model for the original.
            if (e.Uri == ReaderDocumentRenderer.SeeOriginalUri)
            {
                if (_model.UsesBrowser)
                    ChooseView(true);
                else
                    _model.RequestOriginal();
                return;
            }
            OpenLink(e.Uri);
        }

        /// <summary>
        /// Fired for a mailto link when a host handles new mail itself; otherwise the link
        /// is opened by the system.
        /// </summary>
        public event EventHandler<MailLinkEventArgs> MailRequested;

        /// <summary>
        /// Only absolute http, https and mailto links are opened; anything else is dropped without
        /// a word.
        /// </summary>
        private void OpenLink(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri)
                return;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto)
                return;
            // A mailto link goes to the host only when one listens and MailLinkEventArgs can read
            // it; otherwise it falls through to the shell.
            if (uri.Scheme == Uri.UriSchemeMailto && MailRequested != null &&
                MailLinkEventArgs.From(uri.OriginalString) is MailLinkEventArgs arguments)
            {
                MailRequested(this, arguments);
                return;
            }
            try
            {
                // The shell opens the link with its default handler; a failure is logged, not
                // thrown.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                Logger.LogError("Could not open a link from the reading pane.", error);
            }
        }
    }
}
