/*
 * Keeps one reusable quick-appointment window per thread, wrapping a QuickAppointmentComposer and
 * acting on its requests. GetOrCreate builds the window on the first call and on later calls only
 * resets the composer. OnClosing turns each ordinary close into a hide, so the cached instance
 * survives. A real close happens only when the dispatcher shuts down, which also clears the cache.
 */
using System;
using System.Windows;

namespace MyPA
{
    public partial class QuickAppointmentWindow : ModernWindow
    {
        [ThreadStatic] private static QuickAppointmentWindow _cached;

        private bool _allowClose;
        private readonly QuickAppointmentComposer composer;

        public bool HasCreatedAppointments => composer.HasCreatedAppointments;

        public static QuickAppointmentWindow GetOrCreate(string defaultAccountEntryId = null)
        {
            if (_cached == null)
            {
                _cached = new QuickAppointmentWindow(defaultAccountEntryId);
            }
            else
            {
                // On reuse the composer is reset to the given account, or to the current account
                // when none is passed.
                _cached.composer.PrepareForReuse(
                    defaultAccountEntryId ?? ComposerAccounts.Current());
            }

            return _cached;
        }

        public QuickAppointmentWindow(string defaultAccountEntryId = null)
        {
            InitializeComponent();
            FitToScreen();
            // Recomputes the height limit each time the window is shown again, because the Outlook
            // work area may have changed while it was hidden.
            IsVisibleChanged += (s, e) => { if (IsVisible) FitToScreen(); };

            composer = new QuickAppointmentComposer(defaultAccountEntryId ?? ComposerAccounts.Current());
            composerHost.Child = composer;
            composer.Cancelled += (s, e) => Close();
            composer.WidthChangeRequested += Composer_WidthChangeRequested;
            composer.ShowAppointmentRequested += (s, appointment) =>
            {
                Close();
                AgendaWindowController.ShowAgenda(appointment.StartTime, appointment.Id);
            };
            Dispatcher.ShutdownStarted += (s, e) =>
            {
                _allowClose = true;
                if (_cached == this) _cached = null;
                Close();
            };
        }

        public void PrefillDate(DateTime date) => composer.PrefillDate(date);

        private void FitToScreen()
        {
            // Keeps the window 24 px shorter than the work area but never below MinHeight: a 1040
            // px work area gives MaxHeight 1016.
            MaxHeight = Math.Max(MinHeight, ScreenBounds.OutlookWorkArea(this).Height - 24);
        }

        private void Composer_WidthChangeRequested(object sender, double delta)
        {
            if (WindowState != WindowState.Normal) return;
            var maxWidth = ScreenBounds.OutlookWorkArea(this).Width - 40;
            // Clamps the width to the range from MinWidth to the work-area width minus 40, and
            // MinWidth wins on a very small screen. Width 600 plus a delta of 200 on a 1920 px
            // work area gives 800.
            Width = Math.Max(MinWidth, Math.Min(maxWidth, Width + delta));
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Runs after base, so a close that a handler already cancelled stays cancelled. Any
            // other close becomes a hide.
            if (!_allowClose && !e.Cancel)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
