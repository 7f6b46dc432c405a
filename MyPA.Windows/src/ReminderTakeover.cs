using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using MyPA.Reminders;
using MyPACore.Properties;
using Microsoft.Office.Interop.Outlook;
using Action = System.Action;
using Exception = System.Exception;

namespace MyPA
{
    /// <summary>
    /// Takes over Outlook's reminders. MyPA's own window, on a thread of its
    /// own, shows what is due from the calendar and from the reminders Outlook
    /// raises; the reminders taken from Outlook are dismissed there, on
    /// Outlook's thread, and Outlook's own window is let through only when one
    /// of its own reminders is waiting.
    /// </summary>
    public static class ReminderTakeover
    {
        /// <summary>
        /// The test clock: the real time moved by whatever SetClock put in, so the board and the
        /// window see the shifted time while the pacing checks below use the real one.
        /// </summary>
        private static DateTime Now { get { return DateTime.Now + _clockShift; } }
        /// <summary>
        /// A setting that cannot be read counts as switched off, so a broken settings store never
        /// holds back Outlook's window.
        /// </summary>
        private static bool Enabled { get { try { return Settings.Default.TakeOverReminders; } catch { return false; } } }
        /// <summary>How often the reminders are looked at while the window shows.</summary>
        private static readonly TimeSpan Showing = TimeSpan.FromSeconds(1);
        /// <summary>How often the reminders are looked at while nothing shows.</summary>
        private static readonly TimeSpan Waiting = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The board lives on the reminders' own thread; Offer and Look only touch it through OnUi.
        /// </summary>
        private static readonly ReminderBoard Board = new ReminderBoard();
        /// <summary>
        /// MinValue makes the first Look read the calendar at once.
        /// </summary>
        private static DateTime _lastLook = DateTime.MinValue;

        private static Dispatcher _ui;
        private static DispatcherTimer _timer;
        private static ReminderWindow _window;
        /// <summary>
        /// Whether the window is being held back for notifications, so the trace notes the change
        /// only once each way.
        /// </summary>
        private static bool _held;

        private static Microsoft.Office.Interop.Outlook.Reminders _reminders;
        private static Dispatcher _outlook;
        // Set while a dismissal is posted to Outlook's thread.
        private static bool _dismissPosted;

        private sealed class Taken
        {
            public Reminder Reminder;
            public int Tries;
        }

        /// <summary>
        /// Reminders taken from Outlook and not yet dismissed; read and changed on Outlook's thread
        /// only, and each keeps its COM reference until it is dismissed or given up.
        /// </summary>
        private static readonly List<Taken> ToDismiss = new List<Taken>();
        private static DispatcherTimer _retry;
        /// <summary>
        /// Set when Outlook raises one of its own reminders, and used up by the next
        /// BeforeReminderShow.
        /// </summary>
        private static bool _outlookHasOneWaiting;
        private static bool _offline;
        /// <summary>
        /// 0 until started, 1 after; exchanged so that a second start does nothing.
        /// </summary>
        private static int _started;

        internal static ReminderWindow Window { get { return _window; }}

        /// <summary>
        /// Starts in test mode, without Outlook: the same board and window,
        /// fed by the calendar alone, without sounds, and with nothing
        /// dismissed or opened in Outlook.
        /// </summary>
        public static void StartOffline()
        {
            // Only the first call goes on; any later one returns at once.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                return;

            _offline = true;
            StartOwnThread("in test mode, with no Outlook");
        }

        /// <summary>
        /// Takes over Outlook's reminders. Called on Outlook's thread, where Outlook raises its
        /// reminder events and where the taken reminders are dismissed; the board and window run
        /// on the reminders' own thread.
        /// </summary>
        public static void Start(Microsoft.Office.Interop.Outlook.Application application)
        {
            if (application == null)
                return;
            // Only the first call goes on; any later one returns at once.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                return;

            _outlook = Dispatcher.CurrentDispatcher;
            try
            {
                _reminders = application.Reminders;
                _reminders.ReminderFire += OnReminderFire;
                _reminders.BeforeReminderShow += OnBeforeReminderShow;
            }
            catch (Exception exception)
            {
                // Without the events the board still reads the calendar; Outlook's own window
                // is simply never held back.
                Logger.LogError("Could not follow Outlook's reminders.", exception);
            }

            StartOwnThread("taking over Outlook's reminders");
        }

        private static void StartOwnThread(string how)
        {
            // Everything the window and the board do runs on this dispatcher, never on Outlook's
            // thread.
            _ui = UiThread.StartDispatcher("Reminders", true);
            ReminderTrace.Start(_ui, how, testMode: _offline);

            // The timer has to be made on the reminders' thread, so it is set up from within it,
            // and the first Look runs there at once.
            _ui.BeginInvoke((Action)(() =>
            {
                ReminderTrace.Write("The reminders' own thread is " + ReminderTrace.ScalingOfThisThread() + ".");
                _timer = new DispatcherTimer(DispatcherPriority.Background, _ui);
                _timer.Interval = Waiting;
                _timer.Tick += (s, e) => Look();
                _timer.Start();
                Look();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs the action on the reminders' thread: straight away if already on it, posted
        /// otherwise, and dropped if that thread is gone or shutting down.
        /// </summary>
        private static void OnUi(Action action)
        {
            var dispatcher = _ui;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return;

            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action, DispatcherPriority.Background);
        }

        /// <summary>Sets the test clock to a given time, or back to the real one with a blank.</summary>
        internal static void SetClock(string when)
        {
            // The shift is the asked-for time less the real time now, so the test clock then runs
            // on at the real pace; a blank puts it back to zero. A string that does not parse
            // throws here, before anything changes.
            _clockShift = string.IsNullOrWhiteSpace(when)
                ? TimeSpan.Zero
                : DateTime.Parse(when, CultureInfo.InvariantCulture) - DateTime.Now;

            OnUi(() =>
            {
                // Forgets the last calendar read so that the next Look reads the calendar again at
                // the new time.
                _lastLook = DateTime.MinValue;
                Look();
            });
        }

        /// <summary>
        /// Outlook's own reminder, raised on Outlook's thread.
        /// </summary>
        private static void OnReminderFire(Reminder reminder)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                if (!Enabled)
                    return;

                var planner = Planner.Singleton;
                if (planner == null)
                    return;

                ReminderSubject appointment;
                var owner = planner.DescribeReminder(reminder, Self(), out appointment);

                // One of Outlook's own: it is not taken, and the flag lets Outlook's window
                // through when it next asks.
                if (owner == ReminderOwner.Outlook)
                {
                    _outlookHasOneWaiting = true;
                    ReminderTrace.Timed("Outlook raised a reminder that is its own to show: " + WhichReminder(reminder) + ".", stopwatch);
                    return;
                }

                if (owner == ReminderOwner.Us && appointment != null)
                {
                    ReminderTrace.Timed(string.Format(
                        "Outlook raised a reminder for an appointment at {0}; taken.",
                        appointment.Start.ToString("ddd HH:mm")), stopwatch);
                    Offer(new[] { appointment });
                }
                else
                    ReminderTrace.Timed("Outlook raised a reminder that nobody shows: a task, a flagged message, a MyPA block, or an appointment already over.", stopwatch);

                // Everything that is not Outlook's own is dismissed in Outlook, even when nothing
                // here shows it.
                ToDismiss.Add(new Taken { Reminder = reminder });
                PostDismissals();
            }
            catch (Exception exception)
            {
                ReminderTrace.Write("Could not take over a reminder Outlook raised: " + exception.Message);
                Logger.LogError("Could not take over a reminder Outlook raised.", exception);
            }
        }

        /// <summary>
        /// Outlook is about to show its reminder window: it goes ahead only if
        /// one of Outlook's own reminders is waiting, and is held back
        /// otherwise.
        /// </summary>
        private static void OnBeforeReminderShow(ref bool cancel)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                if (!Enabled)
                    return;

                // The planner has not started: Outlook's window is left alone.
                if (Planner.Singleton == null)
                    return;

                // The flag is used up at once, so one reminder of Outlook's lets the window
                // through only once.
                var owner = _outlookHasOneWaiting;
                _outlookHasOneWaiting = false;

                // At most every twenty seconds, unless the clock has been put
                // back.
                if (!owner && (DateTime.Now - _lastListCheck >= ListCheckEvery || DateTime.Now < _lastListCheck))
                    owner = CheckList();

                // Cancels Outlook's window unless one of its own is waiting.
                cancel = !owner;
                if (owner)
                {
                    // Dismisses the taken ones before Outlook's window comes up, so that it shows
                    // only its own.
                    DismissTaken();
                    ReminderTrace.Timed("Outlook's window let through: one of its own is waiting.", stopwatch);
                }
                else
                    ReminderTrace.Timed("Outlook's window held back.", stopwatch);

                PostDismissals();
            }
            catch (Exception exception)
            {
                // Rather let Outlook's window show than hold back a reminder
                // that nobody else will show.
                ReminderTrace.Write("Could not decide about Outlook's window; letting it show: " + exception.Message);
                Logger.LogError("Could not decide whether to hold back Outlook's reminder window; letting it show.", exception);
            }
        }

        /// <summary>
        /// Reads Outlook's list of reminders, takes those that are not
        /// Outlook's own to be dismissed, and offers MyPA's appointments among
        /// them. Returns whether one of Outlook's own is waiting.
        /// </summary>
        private static bool CheckList()
        {
            var planner = Planner.Singleton;
            // With no planner or no list, it is taken that Outlook has one waiting, so its window
            // is never held back on account of that.
            if (planner == null || _reminders == null)
                return true;

            var stopwatch = Stopwatch.StartNew();
            // Set before the list is read, so a failing read still waits its twenty seconds before
            // the next try.
            _lastListCheck = DateTime.Now;
            var wait = false;
            var inList = 0;
            var visible = 0;
            var taken = 0;
            var ours = new List<ReminderSubject>();

            try
            {
                inList = _reminders.Count;

                // Counted backwards: dismissing one off the list as it is read
                // would shift what the index means next.
                for (var i = inList; i >= 1; i--)
                {
                    Reminder reminder = null;
                    var keep = false;

                    try
                    {
                        reminder = _reminders[i];
                        if (reminder == null || !reminder.IsVisible)
                            continue;
                        visible++;

                        ReminderSubject appointment;
                        var owner = planner.DescribeReminder(reminder, Self(), out appointment);

                        if (owner == ReminderOwner.Outlook)
                        {
                            wait = true;
                            ReminderTrace.Write("In Outlook's list, its own to show: " + WhichReminder(reminder) + ".");
                            continue;
                        }

                        if (owner == ReminderOwner.Us && appointment != null)
                            ours.Add(appointment);

                        ToDismiss.Add(new Taken { Reminder = reminder });
                        // Kept means the COM reference now belongs to ToDismiss and is not
                        // released here.
                        keep = true;
                        taken++;
                    }
                    catch (Exception exception)
                    {
                        // Not knowing which one this is, it is left to Outlook
                        // rather than taken away for nothing.
                        wait = true;
                        ReminderTrace.Write("One of Outlook's reminders could not be read: " + exception.Message);
                    }
                    finally
                    {
                        // Every reminder not handed to ToDismiss is released, including those
                        // skipped or that threw.
                        if (reminder != null && !keep)
                            Marshal.ReleaseComObject(reminder);
                    }
                }
            }
            finally
            {
                ReminderTrace.Write(string.Format("Looked through Outlook's list: {0} reminders, {1} waiting, {2} taken by MyPA", inList, visible, taken)
                                  + (wait ? ", some Outlook's own" : "")
                                  + string.Format(" [{0} ms]", stopwatch.ElapsedMilliseconds));
            }

            // Offered after the list is read, so the window is not touched while Outlook's list is
            // still being walked.
            if (ours.Count > 0)
                Offer(ours);

            return wait;
        }

        /// <summary>
        /// What a reminder is for, for the trace: its caption, the kind of
        /// item and the account it is in, and never the entry ID itself.
        /// </summary>
        private static string WhichReminder(Reminder reminder)
        {
            string caption = null;
            try { caption = reminder != null ? reminder.Caption : null; } catch { }

            object item = null;
            MAPIFolder folder = null;
            Store store = null;
            string where;

            try
            {
                // Each COM object opened here is released in the finally, the innermost last
                // opened first.
                item = reminder != null ? reminder.Item : null;
                if (item == null)
                    where = "an item that could not be opened";
                else
                {
                    folder = ((dynamic)item).Parent as MAPIFolder;
                    store = folder != null ? folder.Store : null;

                    var kind = item is AppointmentItem ? "an appointment"
                             : item is TaskItem ? "a task"
                             : item is MailItem ? "a message"
                             : "an item";
                    where = kind + " in " + ((store != null ? store.DisplayName : null) ?? "an account MyPA does not plan");
                }
            }
            catch (Exception exception)
            {
                where = "an item that would not be read (" + exception.Message + ")";
            }
            finally
            {
                if (store != null) Marshal.ReleaseComObject(store);
                if (folder != null) Marshal.ReleaseComObject(folder);
                // The item is released only when it is a COM object, since it comes back as a
                // plain object.
                if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
            }

            return "“" + (string.IsNullOrWhiteSpace(caption) ? "(no caption)" : caption.Trim()) + "”, " + where;
        }

        /// <summary>
        /// Posts the dismissal of the taken reminders to Outlook's thread,
        /// once, behind what that thread is handling now.
        /// </summary>
        private static void PostDismissals()
        {
            // At most one dismissal is posted at a time; the posted one handles all that are
            // waiting by then.
            if (_dismissPosted || ToDismiss.Count == 0)
                return;

            _dismissPosted = true;
            _outlook.BeginInvoke((Action)(() =>
            {
                // Cleared before dismissing, so reminders taken during the dismissal post another
                // one.
                _dismissPosted = false;
                DismissTaken();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Dismisses the taken reminders on Outlook's thread, and tries again
        /// three seconds later where Outlook would not, up to four times.
        /// </summary>
        private static void DismissTaken()
        {
            if (ToDismiss.Count == 0)
                return;

            var stopwatch = Stopwatch.StartNew();
            var done = 0;
            var retried = 0;
            string first = null;

            // Walks a copy, since finished ones are taken out of the list as it goes.
            foreach (var taken in ToDismiss.ToList())
            {
                bool finished;
                try
                {
                    // Only a reminder that is still showing is dismissed.
                    if (taken.Reminder.IsVisible)
                        taken.Reminder.Dismiss();
                    finished = true;
                    done++;
                }
                catch (Exception exception)
                {
                    taken.Tries++;
                    // After four failed tries a reminder is given up: taken out and released
                    // without being dismissed.
                    finished = taken.Tries >= 4;
                    retried++;
                    // Only the last failure's message is kept for the trace.
                    first = exception.Message;
                }

                if (finished)
                {
                    ToDismiss.Remove(taken);
                    try { Marshal.ReleaseComObject(taken.Reminder); } catch { }
                }
            }

            ReminderTrace.Timed(string.Format("Dismissed {0} in Outlook", done)
                              + (retried > 0 ? string.Format("; {0} would not go ({1})", retried, first) : "") + ".", stopwatch);

            if (ToDismiss.Count == 0)
                return;

            if (_retry == null)
            {
                // The retry timer runs on Outlook's thread, as Dismiss has to.
                _retry = new DispatcherTimer(DispatcherPriority.Background, _outlook);
                _retry.Interval = TimeSpan.FromSeconds(3);
                _retry.Tick += (s, e) => { _retry.Stop(); DismissTaken(); };
            }

            // Stopped then started so the three seconds count from the last dismissal rather than
            // an earlier one.
            _retry.Stop();
            _retry.Start();
        }

        /// <summary>
        /// Offers subjects that Outlook raised a reminder for; on the reminders' thread.
        /// </summary>
        private static void Offer(IReadOnlyList<ReminderSubject> subjects)
        {
            // Called from Outlook's thread; the board is only touched on the reminders' thread.
            OnUi(() =>
            {
                foreach (var subject in subjects)
                    if (!Board.Offer(subject))
                        ReminderTrace.Write(string.Format(
                            "A reminder for {0} had already been dismissed here.",
                            subject.Start.ToString("ddd HH:mm")));
                Show();
            });
        }

        /// <summary>
        /// Brings the reminders up to date and shows what falls due, on the reminders' thread.
        /// </summary>
        private static void Look()
        {
            // Called from elsewhere, it hands itself over to the reminders' thread and returns at
            // once.
            if (_ui != null && !_ui.CheckAccess())
            {
                OnUi(Look);
                return;
            }

            try
            {
                if (!Enabled)
                {
                    // Switched off: everything on the board is dismissed and the window hidden.
                    if (!Board.IsEmpty)
                        Board.DismissAll();
                    HideWindow();
                    return;
                }

                var now = Now;

                // The calendar is read at most every thirty seconds, or at once
                // after the clock has been put back; in between, the board is
                // only shown again.
                if (DateTime.Now - _lastLook >= Waiting - TimeSpan.FromSeconds(1) || DateTime.Now < _lastLook)
                {
                    // One second is taken off the thirty so that, with the timer ticking every
                    // thirty seconds, a tick that comes a little early still reads the calendar.
                    _lastLook = DateTime.Now;

                    var planner = Planner.Singleton;
                    if (planner != null)
                        foreach (var subject in planner.RemindersFromCalendar(now, _offline, Self()))
                            Board.Offer(subject);
                }

                Show();
            }
            catch (Exception exception)
            {
                ReminderTrace.Write("Could not bring the reminders up to date: " + exception.Message);
                Logger.LogError("Could not bring MyPA's reminders up to date.", exception);
            }
        }

        /// <summary>Shows whatever is due, or hides the reminders that no longer are.</summary>
        private static void Show()
        {
            var now = Now;
            // The cards due at this time; none means the window is hidden and the timer slows
            // down.
            var cards = Board.Current(now);

            if (cards.Count == 0)
            {
                HideWindow();
                return;
            }

            // Held back while notifications may not interrupt.
            string reason;
            if (!NotificationState.MayInterrupt(out reason))
            {
                if (!_held)
                    ReminderTrace.Write("Window held back: " + reason + ".");
                _held = true;
                HideWindow();
                return;
            }

            if (_held)
                ReminderTrace.Write("Notifications allowed again.");
            _held = false;

            // The strongest of the new alerts, the earliest first.
            var worst = Board.TakeAlerts(cards).OrderByDescending(c => c.Stage).ThenBy(c => c.Subject.ActBy).FirstOrDefault();

            if (_window == null)
            {
                _window = new ReminderWindow();
                _window.Requested += Window_Requested;
            }

            // Brought forward only when it is stronger than the one on screen,
            // or as strong and due no later.
            string speech = null;
            if (worst != null)
            {
                // With a new alert but nothing on screen, or the one on screen no longer among the
                // cards, the new one is always spoken.
                var showingKey = _window.Showing != null ? _window.Showing.Subject.Key : null;
                var alreadySaid = cards.FirstOrDefault(c => c.Subject.Key == showingKey);
                if (alreadySaid == null || worst.Stage > alreadySaid.Stage
                    || (worst.Stage == alreadySaid.Stage && worst.Subject.ActBy <= alreadySaid.Subject.ActBy))
                    speech = worst.Subject.Key;
            }

            // Presented even when already showing, so the cards stay up to date every second.
            _window.Present(cards, now, speech, Working);

            if (!_window.IsVisible)
            {
                ReminderTrace.Write("Window shown, with " + cards.Count + " reminder" + (cards.Count == 1 ? "" : "s") + ".");
                _window.ShowInCorner();
            }

            // Looked at every second while the window shows.
            if (_timer != null && _timer.Interval != Showing)
                _timer.Interval = Showing;

            // A sound plays for every new alert, even when it does not come forward.
            if (worst != null)
                Announce(worst);
        }

        private static void HideWindow()
        {
            if (_window != null && _window.IsVisible)
            {
                ReminderTrace.Write("Window hidden: nothing is due.");
                _window.Hide();
            }

            // Back to the slower pace while nothing shows.
            if (_timer != null && _timer.Interval != Waiting)
                _timer.Interval = Waiting;
        }

        private static void Announce(ReminderCard card)
        {
            try
            {
                if (_offline)
                    return;

                // Only the time-to-go stage and those from Late up play a sound; earlier stages stay
                // quiet.
                if (card.Stage == ReminderStage.TimeToGo)
                    SystemSounds.Asterisk.Play();
                else if (card.Stage >= ReminderStage.Late)
                    SystemSounds.Exclamation.Play();
            }
            catch { }
        }

        /// <summary>
        /// What the work timer is doing, for a reminder's text, or nothing
        /// while it is not running.
        /// </summary>
        private static string Working(ReminderCard card)
        {
            if (!WorkTimerController.IsTimerRunning)
                return null;

            var title = WorkTimerController.CurrentTitle;
            var minutes = WorkTimerController.WorkedMinutes;
            var account = string.IsNullOrWhiteSpace(title)
                        ? "The timer has been running for " + minutes + " min."
                        : "You are " + minutes + " min into " + title.Trim() + ".";

            // A work block gets only the account of the timer, with no advice after it.
            if (card.Subject.Kind == ReminderKind.WorkBlock)
                return account;

            switch (card.Stage)
            {
                case ReminderStage.ComingUp: return account + " You have time to carry on.";
                case ReminderStage.TimeToGo: return account + " Time to wrap up.";
                default: return account + " The timer is still running.";
            }
        }

        private static void Window_Requested(object sender, ReminderRequestEventArgs e)
        {
            try
            {
                var subject = e.Card.Subject;
                var now = Now;
                ReminderTrace.Write(string.Format("Pressed: {0} on a reminder at {1}.", e.Request, e.Card.Stage));

                switch (e.Request)
                {
                    case ReminderRequest.Act:
                        Act(e.Card, now);
                        break;

                    case ReminderRequest.Dismiss:
                        Board.Dismiss(subject.Key);
                        break;

                    case ReminderRequest.DismissAll:
                        Board.DismissAll();
                        break;

                    case ReminderRequest.StopTimer:
                        WorkTimerController.StopTimer();
                        break;

                    case ReminderRequest.OpenInOutlook:
                        OpenInOutlook(subject.EntryId);
                        break;

                    case ReminderRequest.ShowInDayPlan:
                        AgendaWindowController.ShowAgenda(
                            subject.AllDay ? subject.Start.Date : subject.Start,
                            subject.EntryId);
                        break;
                }

                // The subject may still have to come around again.
                Show();
            }
            catch (Exception exception)
            {
                ReminderTrace.Write("Could not do what was asked of a reminder: " + exception.Message);
                Logger.LogError("Could not do what was asked of a reminder.", exception);
            }
        }

        /// <summary>
        /// What the main button does: a reminder still coming is quietened, a
        /// meeting opens its link or its appointment and goes, and anything
        /// else goes if it is personal time, a work block or over, and is
        /// quietened otherwise.
        /// </summary>
        private static void Act(ReminderCard card, DateTime now)
        {
            var subject = card.Subject;

            // Work blocks are never quietened merely for coming; they fall to the last step below.
            if (subject.Kind != ReminderKind.WorkBlock && card.Stage == ReminderStage.ComingUp)
            {
                Board.Quieten(subject.Key, now);
                return;
            }

            if (subject.Kind == ReminderKind.Appointment || subject.Kind == ReminderKind.Online)
            {
                if (!string.IsNullOrEmpty(subject.JoinLink))
                    OpenLink(subject.JoinLink);
                else
                    OpenInOutlook(subject.EntryId);
                // A meeting is dismissed once its link or appointment is opened, whichever of the
                // two happened.
                Board.Dismiss(subject.Key);
                return;
            }

            if (subject.Kind == ReminderKind.MyTime || subject.Kind == ReminderKind.WorkBlock || card.Stage == ReminderStage.Dismissed)
                Board.Dismiss(subject.Key);
            else
                Board.Quieten(subject.Key, now);
        }

        /// <summary>Brings an appointment up in Outlook itself, on Outlook's thread.</summary>
        private static void OpenInOutlook(string entryId)
        {
            var outlook = _outlook;
            // In test mode, without Outlook's thread or without an ID, nothing is opened.
            if (_offline || outlook == null || string.IsNullOrEmpty(entryId))
                return;

            outlook.BeginInvoke((Action)(() =>
            {
                try { Planner.Singleton?.DisplayItemInOutlook(entryId); }
                catch (Exception exception) { Logger.LogError("Could not open a reminder's appointment in Outlook.", exception); }
            }), DispatcherPriority.Normal);
        }

        private static void OpenLink(string link)
        {
            Uri uri;
            if (!Uri.TryCreate(link, UriKind.Absolute, out uri))
                return;

            // Only web links are opened with the shell; anything else is dropped.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return;

            try
            {
                if (_offline)
                {
                    Logger.LogInfo("Reminders: would open the meeting's link.");
                    return;
                }

                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not open a meeting's link.", exception);
            }
        }

        /// <summary>
        /// The user's own names and addresses, read again at most every five
        /// minutes.
        /// </summary>
        private static ISet<string> Self()
        {
            // Locked because it is called from both Outlook's thread and the reminders' thread.
            lock (SelfGate)
            {
                if (_self != null && DateTime.Now - _selfReadAt < TimeSpan.FromMinutes(5))
                    return _self;

                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var book = Planner.Singleton?.Contacts?.Snapshot();
                    if (book != null)
                        foreach (var person in book.People)
                        {
                            if (!person.IsSelf)
                                continue;
                            if (!string.IsNullOrEmpty(person.DisplayName))
                                set.Add(person.DisplayName);
                            foreach (var address in person.Addresses)
                                set.Add(address);
                        }
                }
                catch (Exception exception)
                {
                    // A failed read leaves an empty set, which is cached for five minutes like any
                    // other.
                    Logger.LogVerbose("Reminders: could not read the user's own names: " + exception.Message);
                }

                _self = set;
                _selfReadAt = DateTime.Now;
                return set;
            }
        }

        /// <summary>
        /// MinValue makes the first BeforeReminderShow read Outlook's list at once.
        /// </summary>
        private static DateTime _lastListCheck = DateTime.MinValue;
        private static readonly TimeSpan ListCheckEvery = TimeSpan.FromSeconds(20);
        private static readonly object SelfGate = new object();
        private static DateTime _selfReadAt = DateTime.MinValue;
        private static TimeSpan _clockShift = TimeSpan.Zero;
        private static ISet<string> _self;
    }

    /// <summary>
    /// A trace of what the reminders decided, in a file in the user's local
    /// application data: written a second at a time, with repeated lines
    /// folded, and capped at a number of lines a session.
    /// </summary>
    internal static class ReminderTrace
    {
        private static readonly object Gate = new object();
        private static readonly StringBuilder Pending = new StringBuilder();
        private static string _path;
        private static int _lines;
        /// <summary>
        /// Lines written in one session, repeats noted included; at this many, nothing more is
        /// written until the next start.
        /// </summary>
        private const int MostLines = 4000;
        // How many of the file's last lines are kept when a session starts.
        private const int KeptLines = 6000;
        private static string _last;
        private static int _repeats;
        private static DispatcherTimer _pulse;
        private static DateTime _lastPulse;
        private static DateTime _lastFlush = DateTime.MinValue;

        /// <summary>The DPI awareness context of the calling thread.</summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetThreadDpiAwarenessContext();

        [DllImport("user32.dll")]
        private static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);

        /// <summary>Starts it, and appends this run's line to its file.</summary>
        public static void Start(Dispatcher dispatcher, string how, bool testMode = false)
        {
            try
            {
                var folder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Zennotor", "MyPA", "Log");
                System.IO.Directory.CreateDirectory(folder);
                _path = System.IO.Path.Combine(folder, testMode ? "reminders-test.log" : "reminders.log");
                // Trimmed once, at start; within a session the file only grows by at most
                // MostLines lines.
                KeepTheTail(_path);
            }
            catch
            {
                // With no path, Write does nothing for the whole session.
                _path = null;
                return;
            }

            using (var process = Process.GetCurrentProcess())
            {
                Write(string.Format("---- {0:ddd d MMM yyyy} ----", DateTime.Now));
                Write(string.Format("Started {0} in {1} ({2}-bit), thread {3}, ",
                    how, process.ProcessName, Environment.Is64BitProcess ? "64" : "32", Environment.CurrentManagedThreadId)
                    + string.Format("version {0}.", typeof(ReminderTrace).Assembly.GetName().Version));
            }

            // A pulse every quarter second notes when the thread was held up,
            // and writes out what is pending.
            dispatcher.BeginInvoke((Action)(() =>
            {
                _lastPulse = DateTime.Now;
                _pulse = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
                _pulse.Interval = TimeSpan.FromMilliseconds(250);
                _pulse.Tick += (s, e) =>
                {
                    var now = DateTime.Now;
                    // How much later than its 250 ms the pulse came: 1,200 ms since the last one
                    // is 950 ms late and is written; anything up to 700 ms late is not.
                    var late = (now - _lastPulse).TotalMilliseconds - 250;
                    _lastPulse = now;
                    if (late > 700)
                        Write(string.Format("The reminders' thread was held up for {0:0.0} s.", late / 1000));
                    // What is logged is written a second at a time rather than
                    // line by line.
                    if ((now - _lastFlush).TotalSeconds >= 1)
                        Flush();
                };
                _pulse.Start();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Cuts the file back to its last lines when it has grown past them.
        /// If it cannot be read, it starts again empty.
        /// </summary>
        private static void KeepTheTail(string path)
        {
            if (!System.IO.File.Exists(path))
                return;
            try
            {
                var lines = System.IO.File.ReadAllLines(path);
                if (lines.Length <= KeptLines)
                    return;
                // Keeps the last KeptLines: from 7,000 lines, lines 1,001 to 7,000.
                System.IO.File.WriteAllLines(path, new ArraySegment<string>(lines, lines.Length - KeptLines, KeptLines));
            }
            catch
            {
                // A file that cannot be read is emptied rather than left to grow.
                try { System.IO.File.WriteAllText(path, string.Empty); } catch { }
            }
        }

        /// <summary>How this thread scales to the screens, for the trace.</summary>
        public static string ScalingOfThisThread()
        {
            try
            {
                // The values are the awareness kinds Windows gives: 0 unaware, 1 system, 2 per
                // monitor.
                switch (GetAwarenessFromDpiAwarenessContext(GetThreadDpiAwarenessContext()))
                {
                    case 0: return "unaware of scaling";
                    case 1: return "using one scaling for every screen";
                    case 2: return "following each screen's scaling";
                    default: return "of unknown scaling";
                }
            }
            catch (Exception)
            {
                return "of unknown scaling (this Windows cannot say)";
            }
        }

        /// <summary>Adds a line to what is pending, folding repeats of the same one.</summary>
        public static void Write(string message)
        {
            if (_path == null || message == null)
                return;

            lock (Gate)
            {
                // At the cap, even repeats are no longer counted.
                if (_lines >= MostLines)
                    return;

                // The same thing is often asked moments apart, and what a log
                // is for is the differences.
                if (message == _last)
                {
                    _repeats++;
                    return;
                }
                // The count of repeats is written only when a different line comes, so a run still
                // going at a flush shows up later.
                if (_repeats > 0)
                {
                    Pending.Append("             (and ").Append(_repeats).AppendLine(" more the same)");
                    _lines++;
                    _repeats = 0;
                }
                _last = message;

                Pending.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("  ").AppendLine(message);
                // The note that writing stops is added once, at exactly the cap.
                if (++_lines == MostLines)
                    Pending.AppendLine("             (nothing more is written this session)");
            }
        }

        /// <summary>Like <see cref="Write"/>, but with how long it took, where that is worth saying.</summary>
        public static void Timed(string message, Stopwatch watch)
        {
            var elapsedMilliseconds = watch?.ElapsedMilliseconds ?? 0;
            // Times under 20 ms are left out, so that lines stay the same and fold as repeats.
            Write(elapsedMilliseconds >= 20 ? message + string.Format(" [{0} ms]", elapsedMilliseconds) : message);
        }

        /// <summary>
        /// Appends what has been logged since the last time to the file.
        /// </summary>
        public static void Flush()
        {
            string text;
            lock (Gate)
            {
                // Set even when nothing is pending, so the pulse flushes at most once a second.
                _lastFlush = DateTime.Now;
                if (Pending.Length == 0)
                    return;
                text = Pending.ToString();
                // Taken out under the lock and written outside it, so Write is never held up by
                // the file; text that fails to write is lost.
                Pending.Clear();
            }
            try
            {
                System.IO.File.AppendAllText(_path, text);
            }
            catch
            {
            }
        }
    }
}
