/*
 * Holds what the mail reading pane shows for one message, and hands the work to a MessageLoader
 * and to the Planner singleton. Show resets every field, raises PlaceholderReady with the preview,
 * and either delivers a reading the loader already holds or asks the loader to call Deliver later
 * on the dispatcher. Deliver fills the subject, meeting, recipients and attachments and, when
 * UsesBrowser is set, starts fetching the original page. Each background result is checked against
 * EntryId, so results for a message the reader has left are dropped. Replies, meeting answers and
 * attachment saves run on the thread pool, each against the ids captured when it was asked.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MyPA.Contacts;
using MyPA.Mail.Reader;
using MyPA.Planning;

namespace MyPA.Mail
{
    /// <summary>
    /// What the reading pane shows of one message: its header at once, its reading when the
    /// <see cref="MessageLoader"/> has it, and its original page when the browser asks for it.
    /// Every answer the reader gives (reply, meeting response, attachments) goes to the planner.
    /// </summary>
    internal sealed class ReadingPaneViewModel : INotifyPropertyChanged
    {
        /// <summary>The limit on each piece of Outlook work the pane asks for.</summary>
        private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Kept so that pool-thread work can raise events back on the UI thread, as AnswerMeeting
        /// does; it is also handed to the loader with each request.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly MessageLoader _loader = new MessageLoader();
        private string _subject;
        /// <summary>
        /// Taken from the list row in Show, and filled from the read message only when the row gave
        /// none; CanShowContact depends on it.
        /// </summary>
        private string _senderAddress;
        private MeetingDetails _meeting;
        private MailBody _page;
        /// <summary>
        /// Set by ShowPictures and set back to false only by Show; PicturesShown also requires the
        /// message not to be untrusted.
        /// </summary>
        private bool _picturesShown;
        private string _unsubscribeLink;

        public ReadingPaneViewModel(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The reading of the message, once read; null when the pane is cleared.</summary>
        public event EventHandler<ReaderDocument> DocumentReady;

        /// <summary>The list's preview text, shown while the message is being read.</summary>
        public event EventHandler<string> PlaceholderReady;

        /// <summary>The original page, once prepared for the browser.</summary>
        public event EventHandler<MailBody> PageReady;

        public event EventHandler OriginalRequested;
        public event EventHandler<string> ContactRequested;
        public event EventHandler<string> MessageHandled;
        public event EventHandler<DateTime> DayPlanRequested;

        public string EntryId { get; private set; }

        public string StoreId { get; private set; }

        public string Subject
        {
            get => _subject;
            private set { _subject = value; OnChanged(); }
        }

        public MeetingDetails Meeting
        {
            get => _meeting;
            private set { _meeting = value; OnChanged(); }
        }

        /// <summary>Whether the pane may offer the original page in a browser.</summary>
        public bool UsesBrowser { get; set; }

        /// <summary>Whether the reader chose the original over the reading.</summary>
        public bool ShowsOriginal { get; set; }

        /// <summary>The original page of the message shown, once prepared.</summary>
        public MailBody Page => _page;

        /// <summary>Whether remote pictures may load in the original; never for untrusted mail.</summary>
        public bool PicturesShown => _picturesShown && !IsUntrusted;

        public bool IsUntrusted { get; set; }

        public string UnsubscribeLink
        {
            get => _unsubscribeLink;
            private set { _unsubscribeLink = value; OnChanged(); }
        }

        public bool CanShowContact => !string.IsNullOrEmpty(_senderAddress);

        public ObservableCollection<ContactChipViewModel> Recipients { get; } = new ObservableCollection<ContactChipViewModel>();

        public ObservableCollection<AttachmentChip> Attachments { get; } = new ObservableCollection<AttachmentChip>();

        /// <summary>Shows a message: the header and preview now, its reading once read.</summary>
        public void Show(string entryId, string storeId, string sender, string senderAddress,
            string subject, DateTime received, string preview, bool isRowMessage)
        {
            // Every field from the previous message is reset first, so none of it shows while the
            // new message loads.
            EntryId = entryId;
            StoreId = storeId;
            Subject = subject;
            _senderAddress = senderAddress;
            _page = null;
            _picturesShown = false;
            Meeting = null;
            UnsubscribeLink = null;
            Recipients.Clear();
            Attachments.Clear();
            OnChanged(nameof(CanShowContact));

            // An empty entry id shows an empty pane: the loader drops any pending read and
            // DocumentReady gets null, while the header values just set stay.
            if (string.IsNullOrEmpty(entryId))
            {
                _loader.Withdraw();
                DocumentReady?.Invoke(this, null);
                return;
            }

            PlaceholderReady?.Invoke(this, preview);
            // The loader is told where the pane is before the lookup. A reading it already holds
            // is delivered at once on this thread; otherwise Ask gets Deliver as its callback,
            // together with the dispatcher.
            _loader.MovedTo(entryId);
            if (_loader.TryGet(entryId, out LoadedMessage kept))
            {
                Deliver(kept);
            }
            else
            {
                _loader.Ask(entryId, storeId, Deliver, _dispatcher);
            }
        }

        /// <summary>Reads the next message ahead, so it is ready when the reader moves on.</summary>
        public void ExpectNext(string entryId, string storeId) => _loader.ReadAhead(entryId, storeId);

        public void Clear()
        {
            _loader.Withdraw();
            EntryId = null;
            StoreId = null;
            Subject = null;
            _senderAddress = null;
            _page = null;
            Meeting = null;
            UnsubscribeLink = null;
            Recipients.Clear();
            Attachments.Clear();
            OnChanged(nameof(CanShowContact));
            DocumentReady?.Invoke(this, null);
        }

        /// <summary>
        /// Fills the pane from a loaded message. Content without its own EntryId counts as
        /// matching: with "A" showing, a null content id compares "A" with "A" and passes, and "a"
        /// passes because case is ignored, while "B" is dropped.
        /// </summary>
        private void Deliver(LoadedMessage message)
        {
            // A reading that arrives for a message the pane has left is dropped.
            if (message == null || message.Content == null ||
                !string.Equals(message.Content.EntryId ?? EntryId, EntryId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            MessageContent content = message.Content;
            if (!string.IsNullOrEmpty(content.Subject))
            {
                Subject = content.Subject;
            }
            // The list's sender address wins; the read one fills in only when the list had none,
            // and CanShowContact is raised because it may have turned true.
            if (string.IsNullOrEmpty(_senderAddress) && !string.IsNullOrEmpty(content.SenderAddress))
            {
                _senderAddress = content.SenderAddress;
                OnChanged(nameof(CanShowContact));
            }
            Meeting = content.Meeting;
            UnsubscribeLink = message.Document.UnsubscribeLink;

            // Recipients are rebuilt from To and then Cc, each a chip keyed by the trimmed text
            // between semicolons.
            Recipients.Clear();
            foreach (string person in Split(content.To).Concat(Split(content.Cc)))
            {
                Recipients.Add(ContactChipViewModel.ForKey(person, false));
            }

            Attachments.Clear();
            foreach (MessageAttachment attachment in content.Attachments ?? Array.Empty<MessageAttachment>())
            {
                Attachments.Add(new AttachmentChip(attachment));
            }

            // The page fetch starts only after DocumentReady, so the reading is shown before any
            // work on the original page begins.
            DocumentReady?.Invoke(this, message.Document);

            if (UsesBrowser)
            {
                _ = LoadPageAsync(EntryId, StoreId);
            }
        }

        /// <summary>
        /// Splits on semicolons, trims, and drops blanks: "Ann; Bob ;; ; Cy" gives Ann, Bob and Cy.
        /// The lone space survives RemoveEmptyEntries but is trimmed to nothing and removed by the
        /// Where.
        /// </summary>
        private static string[] Split(string people) =>
            (people ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToArray();

        /// <summary>The original page, read off the dispatcher and handed over on it.</summary>
        private async Task LoadPageAsync(string entryId, string storeId)
        {
            Planner planner = Planner.Singleton;
            if (planner == null || string.IsNullOrEmpty(entryId))
            {
                return;
            }

            MailBody page = null;
            await Task.Run(() => OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.ReadingPane, Deadline,
                () => page = planner.ReadMailBody(entryId, storeId), "Reading a message's page for the reading pane"));
            // The page is read on a pool thread. If entryId now differs from EntryId, the reader
            // moved on during the read, and the page is dropped rather than shown for the wrong
            // message.
            if (page == null || !string.Equals(entryId, EntryId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _page = page;
            PageReady?.Invoke(this, page);
        }

        public void ShowPictures() => _picturesShown = true;

        public void SayLinksAreOff()
        {
            MessageBox.Show("Links are turned off in this message, because it did not come from someone you know.",
                "MyPA", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Opens the message itself in Outlook, through whoever listens, or here.</summary>
        public void RequestOriginal()
        {
            // A listener, when there is one, takes over opening the message entirely; only without
            // one does the pane ask the planner itself.
            if (OriginalRequested != null)
            {
                OriginalRequested(this, EventArgs.Empty);
                return;
            }
            // The ids are copied into locals, so the background work opens the message that was
            // shown when the reader asked, even if the pane moves on before the work runs.
            string entryId = EntryId, storeId = StoreId;
            RunOutlook(planner => planner.OpenMessage(entryId, storeId), "Opening a message from the reading pane");
        }

        public void RequestContact() => ContactRequested?.Invoke(this, _senderAddress);

        public void RequestContact(ContactChipViewModel chip)
        {
            if (chip != null)
            {
                ContactRequested?.Invoke(this, chip.Key);
            }
        }

        public void ReplyNow(MessageReplyKind kind)
        {
            string entryId = EntryId, storeId = StoreId;
            RunOutlook(planner => planner.OpenReply(entryId, storeId, kind), "Replying from the reading pane");
        }

        /// <summary>Answers the meeting; one answered and sent is handled, so the host can let it go.</summary>
        public void AnswerMeeting(MeetingReply reply, MeetingReplyMode mode)
        {
            string entryId = EntryId, storeId = StoreId;
            // RespondToMeeting runs on a pool thread inside RunOutlook. MessageHandled is posted
            // back through the dispatcher, and only when the answer was done and not left open in
            // Edit mode.
            RunOutlook(planner =>
            {
                bool done = planner.RespondToMeeting(entryId, storeId, reply, mode);
                if (done && mode != MeetingReplyMode.Edit)
                {
                    _dispatcher.BeginInvoke(new Action(() => MessageHandled?.Invoke(this, entryId)));
                }
                return done;
            }, "Answering a meeting from the reading pane");
        }

        public void ProposeNewTime()
        {
            string entryId = EntryId, storeId = StoreId;
            RunOutlook(planner => planner.ProposeNewTime(entryId, storeId), "Proposing a new meeting time");
        }

        public void ShowMeetingInDayPlan()
        {
            DateTime? start = Meeting?.Start;
            if (start.HasValue)
            {
                DayPlanRequested?.Invoke(this, start.Value);
            }
        }

        /// <summary>Saves the attachment to a fresh temp folder and opens it with its program.</summary>
        public void OpenAttachment(AttachmentChip chip)
        {
            if (chip == null) return;
            string entryId = EntryId, storeId = StoreId;
            // Runs outside RunOutlook so that it can launch the saved file once the Outlook work
            // ends. A null path, from no planner or a failed save, ends it quietly; a failed
            // launch is logged.
            _ = Task.Run(async () =>
            {
                string path = null;
                await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.ReadingPane, Deadline,
                    () => path = Planner.Singleton?.SaveAttachmentForOpening(entryId, storeId, chip.Attachment.Position),
                    "Saving an attachment to open it");
                if (path == null) return;
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception error)
                {
                    Logger.LogError("Could not open an attachment from the reading pane.", error);
                }
            });
        }

        public void SaveAttachmentAs(AttachmentChip chip, string fileName)
        {
            if (chip == null || string.IsNullOrEmpty(fileName)) return;
            string entryId = EntryId, storeId = StoreId;
            // The file name is split into folder and name, so "C:\Out\report.pdf" gives "C:\Out"
            // and "report.pdf"; a non-null return from SaveAttachmentTo counts as success.
            RunOutlook(planner => planner.SaveAttachmentTo(entryId, storeId, chip.Attachment.Position,
                Path.GetDirectoryName(fileName), Path.GetFileName(fileName)) != null, "Saving an attachment");
        }

        public void SaveAllAttachments(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return;
            string entryId = EntryId, storeId = StoreId;
            // Positions are read here on the calling thread, before the pool work starts, so the
            // work does not touch the observable collection that Show or Clear may empty
            // meanwhile.
            int[] positions = Attachments.Select(a => a.Attachment.Position).ToArray();
            RunOutlook(planner =>
            {
                bool all = true;
                foreach (int position in positions)
                {
                    // The &= keeps saving after a failure: with three attachments where the second
                    // fails, the first and third are still saved and all ends false.
                    all &= planner.SaveAttachmentTo(entryId, storeId, position, folder) != null;
                }
                return all;
            }, "Saving a message's attachments");
        }

        /// <summary>Outlook work off the dispatcher; a refusal is logged.</summary>
        private void RunOutlook(Func<Planner, bool> work, string what)
        {
            Planner planner = Planner.Singleton;
            if (planner == null || string.IsNullOrEmpty(EntryId)) return;
            _ = Task.Run(async () =>
            {
                // done stays false unless the work both ran and returned true; a false result only
                // writes an info line, and callers are not told the outcome.
                bool done = false;
                await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.ReadingPane, Deadline,
                    () => done = work(planner), what);
                if (!done)
                {
                    Logger.LogInfo(what + ": Outlook did not do it.");
                }
            });
        }

        /// <summary>
        /// Called bare from a setter, it names that property; computed properties such as
        /// CanShowContact are named explicitly.
        /// </summary>
        private void OnChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
