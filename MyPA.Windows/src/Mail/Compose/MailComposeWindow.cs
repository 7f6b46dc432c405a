/*
 * Hosts a mail composer control in its own window and binds it to a compose view model, which is
 * either passed in or created with a contact-snapshot provider. The static openers show the window
 * first and then start the model; the new and reply paths focus the composer only if StartAsync
 * reports success. A close request from the user is handled in two passes: the first is cancelled
 * while the model's CloseAsync runs, and then Close is queued again so the second pass goes
 * through. When the composer raises Finished, the window skips that step, closes directly and then
 * raises Sent.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Contacts;

namespace MyPA.Mail.Compose
{
    /// <summary>
    /// One compose window hosting the mail composer. Closing it first lets the
    /// view model finish with its draft.
    /// </summary>
    internal sealed class MailComposeWindow : ModernWindow
    {
        /// <summary>
        /// Raised after the window has closed on the composer's Finished event, passing on the
        /// string the composer supplied.
        /// </summary>
        public event EventHandler<string?>? Sent;

        private readonly MailComposer _composer = new();
        private readonly MailComposerViewModel _model;
        /// <summary>
        /// Once true, OnClosing lets the close proceed without calling CloseAsync; it is set by
        /// Finished and by the first OnClosing pass.
        /// </summary>
        private bool _closingDone;
        /// <summary>
        /// Stops repeated Escape presses from queueing more than one Close; it is never reset.
        /// </summary>
        private bool _escaping;

        private MailComposeWindow(Window? owner, MailComposerViewModel? model = null)
        {
            Owner = owner;
            Title = "New Email";
            Width = 820;
            Height = 680;
            MinWidth = 560;
            MinHeight = 420;
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            ShowInTaskbar = true;
            Icon = owner?.Icon;
            Background = Brushes.White;

            _model = model ?? new MailComposerViewModel(Dispatcher,
                () => Planner.Singleton?.Contacts?.Snapshot() ?? ContactBookSnapshot.Empty);
            _composer.DataContext = _model;
            _composer.Finished += (_, message) =>
            {
                // This must be set before Close so that OnClosing does not cancel the close and
                // run CloseAsync a second time.
                _closingDone = true;
                Close();
                Sent?.Invoke(this, message);
            };
            Content = _composer;

            _composer.EscapePressed += (_, _) => CloseOnEscape();

            KeyDown += (_, e) =>
            {
                // Only a bare Escape that no child has already handled closes the window, so
                // Ctrl+Escape and similar keys pass through.
                if (e.Key != Key.Escape || e.Handled || Keyboard.Modifiers != ModifierKeys.None) return;
                e.Handled = true;
                CloseOnEscape();
            };

            // The binding replaces the constant title set above, so a model Title of "Lunch" shows
            // as "Lunch - Email".
            SetBinding(TitleProperty, new Binding("Title")
            {
                Source = _model,
                StringFormat = "{0} - Email"
            });
        }

        private void CloseOnEscape()
        {
            if (_escaping) return;
            _escaping = true;

            // Close is deferred until after the current key event has been handled rather than run
            // inside it.
            Dispatcher.BeginInvoke((Action)Close);
        }

        internal MailComposerViewModel Model => _model;
        internal MailComposer Composer => _composer;

        public static MailComposeWindow OpenNew(Window? owner, string accountEntryId, string[]? to = null, string? subject = null, Func<MailComposerViewModel, Task>? prepare = null)
        {
            var window = new MailComposeWindow(owner);
            window.Show();
            window.Start(accountEntryId, to, subject, prepare);
            return window;
        }

        public static MailComposeWindow OpenWith(Window? owner, MailComposerViewModel model)
        {
            var window = new MailComposeWindow(owner, model);
            window.Show();
            // An existing model is reloaded instead of started, and the composer is focused
            // whether or not the reload succeeds.
            model.Reload();
            window._composer.FocusStart();
            return window;
        }

        public static MailComposeWindow OpenReply(Window? owner, string accountEntryId, MailComposeKind kind, string sourceEntryId, string? sourceStoreId)
        {
            var window = new MailComposeWindow(owner);
            window.Show();
            window.StartReply(accountEntryId, kind, sourceEntryId, sourceStoreId);
            return window;
        }

        /// <summary>
        /// When StartAsync returns false, both prepare and focus are skipped; when it succeeds,
        /// prepare runs before focus.
        /// </summary>
        private async void Start(string accountEntryId, string[]? to, string? subject, Func<MailComposerViewModel, Task>? prepare)
        {
            if (!await _model.StartAsync(accountEntryId, MailComposeKind.New, null, null, to, subject))
                return;

            if (prepare != null) await prepare(_model);
            _composer.FocusStart();
        }

        private async void StartReply(string accountEntryId, MailComposeKind kind, string sourceEntryId, string? sourceStoreId)
        {
            if (!await _model.StartAsync(accountEntryId, kind, sourceEntryId, sourceStoreId, null, null))
                return;

            _composer.FocusStart();
        }

        protected override async void OnClosing(CancelEventArgs e)
        {
            if (_closingDone)
            {
                base.OnClosing(e);
                return;
            }

            // The close is cancelled so the model can finish with its draft first, and the flag
            // makes the next Close call take the branch above.
            e.Cancel = true;
            _closingDone = true;
            await _model.CloseAsync();
            // Background priority queues the second Close behind pending dispatcher work.
            await Dispatcher.InvokeAsync(Close, DispatcherPriority.Background);
        }
    }
}
