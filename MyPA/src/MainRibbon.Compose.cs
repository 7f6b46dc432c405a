/*
 * Builds and runs a tab on Outlook's mail compose window that attaches files, sets a deferred
 * delivery time, and arranges for the email to become a follow-up task, or be linked to an
 * existing task or appointment, once it is sent. Following up and linking both hand the planner a
 * callback through RegisterFollowUpOnSend that runs on the sent copy, so no link is made before
 * Send; the draft is flagged at once only when its thread has no open task. The chosen target
 * stays in the ribbon's fields between clicks, and the follow-up and link toggles switch each
 * other off. Other code can attach an intent to a new mail through ApplyIntent, which applies it
 * at once if the ribbon exists or queues it until the ribbon's Load claims it. COM objects fetched
 * for a single step are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    // The compose window's own tab: attaching, sending later, and following up
    // on or linking the email being written once it is sent.
    public partial class PAComposeRibbon : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        public PAComposeRibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        /// <summary>
        /// The components container is disposed only on a disposing call; the base class then
        /// releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        internal Microsoft.Office.Tools.Ribbon.RibbonTab myPATab;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group1;
        internal Microsoft.Office.Tools.Ribbon.RibbonSeparator separator3;
        internal Microsoft.Office.Tools.Ribbon.RibbonSeparator separator2;
        internal Microsoft.Office.Tools.Ribbon.RibbonSeparator separator4;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup sendGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton linkTaskToggle;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton followUpToggle;
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu targetMenu;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagTodayBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagNextDayBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagByNextDayBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagThisWorkWeekBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagNextWorkWeekBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagByEndOfNextWeekBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagThisWeekBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagThisWeekendBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagNextWeekBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagThisMonthBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagNextMonthBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagForDateBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu attachMenu;
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu sendLaterMenu;

        /// <summary>
        /// Builds two groups: Follow Up holds the two toggles and the Target Date menu, and Send
        /// holds the Attach and Send Later menus. The Target Date menu starts disabled and is
        /// enabled only while the follow-up toggle is on. Attach and Send Later are Dynamic, so
        /// their items are not created here but rebuilt by their ItemsLoading handlers each time
        /// they open. Every date button routes to Target with its own planner call. RibbonType ties
        /// the tab to the mail compose window, and Load is where a queued intent is claimed.
        /// </summary>
        private void InitializeComponent()
        {
            myPATab = Factory.CreateRibbonTab();
            group1 = Factory.CreateRibbonGroup();
            linkTaskToggle = Factory.CreateRibbonToggleButton();
            followUpToggle = Factory.CreateRibbonToggleButton();
            targetMenu = Factory.CreateRibbonMenu();
            flagTodayBtn = Factory.CreateRibbonButton();
            flagNextDayBtn = Factory.CreateRibbonButton();
            flagByNextDayBtn = Factory.CreateRibbonButton();
            flagThisWorkWeekBtn = Factory.CreateRibbonButton();
            flagNextWorkWeekBtn = Factory.CreateRibbonButton();
            flagByEndOfNextWeekBtn = Factory.CreateRibbonButton();
            separator3 = Factory.CreateRibbonSeparator();
            flagThisWeekBtn = Factory.CreateRibbonButton();
            flagThisWeekendBtn = Factory.CreateRibbonButton();
            flagNextWeekBtn = Factory.CreateRibbonButton();
            separator2 = Factory.CreateRibbonSeparator();
            flagThisMonthBtn = Factory.CreateRibbonButton();
            flagNextMonthBtn = Factory.CreateRibbonButton();
            separator4 = Factory.CreateRibbonSeparator();
            flagForDateBtn = Factory.CreateRibbonButton();
            sendGroup = Factory.CreateRibbonGroup();
            attachMenu = Factory.CreateRibbonMenu();
            sendLaterMenu = Factory.CreateRibbonMenu();
            myPATab.SuspendLayout();
            group1.SuspendLayout();
            sendGroup.SuspendLayout();
            SuspendLayout();

            myPATab.Groups.Add(group1);
            myPATab.Groups.Add(sendGroup);
            myPATab.Label = "MyPA";
            myPATab.Name = "myPATab";

            group1.Items.Add(linkTaskToggle);
            group1.Items.Add(followUpToggle);
            group1.Items.Add(targetMenu);
            group1.Label = "Follow Up";
            group1.Name = "group1";

            linkTaskToggle.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            linkTaskToggle.Image = MyPA.Properties.Resources.LinkToTask32Filled;
            linkTaskToggle.Label = LinkIdleLabel;
            linkTaskToggle.Name = "linkTaskToggle";
            linkTaskToggle.ShowImage = true;
            linkTaskToggle.SuperTip = "File this email under an existing task once it is sent, instead of making it a task of its own. Replies to it follow.";
            linkTaskToggle.Click += linkTaskToggle_Click;

            followUpToggle.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            followUpToggle.Image = MyPA.Properties.Resources.fluent__clipboard_task_add_24_filled;
            followUpToggle.Label = "Follow Up Task";
            followUpToggle.Name = "followUpToggle";
            followUpToggle.ShowImage = true;
            followUpToggle.SuperTip = "Make this email a task to chase once it is sent. Pick when with Target Date.";
            followUpToggle.Click += followUpToggle_Click;

            targetMenu.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            targetMenu.Enabled = false;
            targetMenu.Image = MyPA.Properties.Resources.fluent__flag_clock_16_filled;
            targetMenu.Items.Add(flagTodayBtn);
            targetMenu.Items.Add(flagNextDayBtn);
            targetMenu.Items.Add(flagByNextDayBtn);
            targetMenu.Items.Add(flagThisWorkWeekBtn);
            targetMenu.Items.Add(flagNextWorkWeekBtn);
            targetMenu.Items.Add(flagByEndOfNextWeekBtn);
            targetMenu.Items.Add(separator3);
            targetMenu.Items.Add(flagThisWeekBtn);
            targetMenu.Items.Add(flagThisWeekendBtn);
            targetMenu.Items.Add(flagNextWeekBtn);
            targetMenu.Items.Add(separator2);
            targetMenu.Items.Add(flagThisMonthBtn);
            targetMenu.Items.Add(flagNextMonthBtn);
            targetMenu.Items.Add(separator4);
            targetMenu.Items.Add(flagForDateBtn);
            targetMenu.Label = TargetMenuIdleLabel;
            targetMenu.Name = "targetMenu";
            targetMenu.ShowImage = true;
            targetMenu.SuperTip = "Flags this email to be followed up by a certain date. Once sent, it becomes a waiting task on that date, five minutes long unless you set more.";

            flagTodayBtn.Label = "Today";
            flagTodayBtn.Name = "flagTodayBtn";
            flagTodayBtn.ShowImage = true;
            flagTodayBtn.Click += flagTodayBtn_Click;

            flagNextDayBtn.Label = "Tomorrow";
            flagNextDayBtn.Name = "flagNextDayBtn";
            flagNextDayBtn.ShowImage = true;
            flagNextDayBtn.Click += flagNextDayBtn_Click;

            flagByNextDayBtn.Label = "Today and Tomorrow";
            flagByNextDayBtn.Name = "flagByNextDayBtn";
            flagByNextDayBtn.ShowImage = true;
            flagByNextDayBtn.Click += flagByNextDayBtn_Click;

            flagThisWorkWeekBtn.Label = "This Week";
            flagThisWorkWeekBtn.Name = "flagThisWorkWeekBtn";
            flagThisWorkWeekBtn.ShowImage = true;
            flagThisWorkWeekBtn.Click += flagThisWorkWeekBtn_Click;

            flagNextWorkWeekBtn.Label = "Next Week";
            flagNextWorkWeekBtn.Name = "flagNextWorkWeekBtn";
            flagNextWorkWeekBtn.ShowImage = true;
            flagNextWorkWeekBtn.Click += flagNextWorkWeekBtn_Click;

            flagByEndOfNextWeekBtn.Label = "To the End of Next Week";
            flagByEndOfNextWeekBtn.Name = "flagByEndOfNextWeekBtn";
            flagByEndOfNextWeekBtn.ShowImage = true;
            flagByEndOfNextWeekBtn.Click += flagByEndOfNextWeekBtn_Click;

            separator3.Name = "separator3";

            flagThisWeekBtn.Label = "This Week and Weekend";
            flagThisWeekBtn.Name = "flagThisWeekBtn";
            flagThisWeekBtn.ShowImage = true;
            flagThisWeekBtn.Click += flagThisWeekBtn_Click;

            flagThisWeekendBtn.Label = "This Weekend";
            flagThisWeekendBtn.Name = "flagThisWeekendBtn";
            flagThisWeekendBtn.ShowImage = true;
            flagThisWeekendBtn.Click += flagThisWeekendBtn_Click;

            flagNextWeekBtn.Label = "Next Week and Weekend";
            flagNextWeekBtn.Name = "flagNextWeekBtn";
            flagNextWeekBtn.ShowImage = true;
            flagNextWeekBtn.Click += flagNextWeekBtn_Click;

            separator2.Name = "separator2";

            flagThisMonthBtn.Label = "This Month";
            flagThisMonthBtn.Name = "flagThisMonthBtn";
            flagThisMonthBtn.ShowImage = true;
            flagThisMonthBtn.Click += flagThisMonthBtn_Click;

            flagNextMonthBtn.Label = "Next Month";
            flagNextMonthBtn.Name = "flagNextMonthBtn";
            flagNextMonthBtn.ShowImage = true;
            flagNextMonthBtn.Click += flagNextMonthBtn_Click;

            separator4.Name = "separator4";

            flagForDateBtn.Label = "Pick a Date...";
            flagForDateBtn.Name = "flagForDateBtn";
            flagForDateBtn.ShowImage = true;
            flagForDateBtn.Click += flagForDateBtn_Click;

            sendGroup.Items.Add(attachMenu);
            sendGroup.Items.Add(sendLaterMenu);
            sendGroup.Label = "Send";
            sendGroup.Name = "sendGroup";

            attachMenu.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            attachMenu.Dynamic = true;
            attachMenu.Image = MyPA.Properties.Resources.Attach32Filled;
            attachMenu.Label = "Attach";
            attachMenu.Name = "attachMenu";
            attachMenu.ShowImage = true;
            attachMenu.SuperTip = "A file from this PC, one you worked on lately, or one already in your email.";
            attachMenu.ItemsLoading += attachMenu_ItemsLoading;

            sendLaterMenu.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            sendLaterMenu.Dynamic = true;
            sendLaterMenu.Image = MyPA.Properties.Resources.SendLater32Filled;
            sendLaterMenu.Label = "Send Later";
            sendLaterMenu.Name = "sendLaterMenu";
            sendLaterMenu.ShowImage = true;
            sendLaterMenu.SuperTip = "Hold it in the Outbox until a time: Outlook's Delay Delivery.";
            sendLaterMenu.ItemsLoading += sendLaterMenu_ItemsLoading;

            Name = "PAComposeRibbon";
            RibbonType = "Microsoft.Outlook.Mail.Compose";
            Load += PAComposeRibbon_Load;
            Tabs.Add(myPATab);
            myPATab.ResumeLayout(false);
            myPATab.PerformLayout();
            group1.ResumeLayout(false);
            group1.PerformLayout();
            sendGroup.ResumeLayout(false);
            sendGroup.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// The items from the last opening are cleared first. The menu is a Browse button, then up
        /// to eight recent paths under a disabled heading, then at most ten mail attachments under
        /// another heading; a section with an empty list gets no heading. Each button's handler
        /// resolves the compose mail again from its own click arguments.
        /// </summary>
        private void attachMenu_ItemsLoading(object sender,
            Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            attachMenu.Items.Clear();

            var fromPc = Factory.CreateRibbonButton();
            fromPc.Label = "Browse this PC…";
            fromPc.Click += (s, a) => Browse(a);
            attachMenu.Items.Add(fromPc);

            var recent = SafeRecentFiles();
            if (recent.Count > 0) {
                attachMenu.Items.Add(Heading("Recent files"));
                foreach (var path in recent) {
                    var button = Factory.CreateRibbonButton();
                    button.Label = System.IO.Path.GetFileName(path);
                    button.SuperTip = path;
                    button.Click += (s, a) => AttachPaths(a, new[] { path });
                    attachMenu.Items.Add(button);
                }
            }

            // The mail is resolved here so FilesFromMail can choose the sending account's store;
            // that list is read once and then reused.
            var composing = ResolveComposeItem(e);
            var fromMail = FilesFromMail(composing);
            if (fromMail.Count > 0) {
                attachMenu.Items.Add(Heading("From your email"));
                // The ten most recent attachments only.
                foreach (var file in fromMail.Take(10)) {
                    var chosen = file;    // captured per button, not the loop variable
                    var button = Factory.CreateRibbonButton();
                    button.Label = file.File.Name + "   " + file.File.SizeText;
                    button.SuperTip = (file.Message.IsOwn ? "You" : file.Message.SenderName)
                        + " · " + file.Message.Subject;
                    button.Click += (s, a) => AttachFromMail(a, chosen);
                    attachMenu.Items.Add(button);
                }
            }
        }

        /// <summary>
        /// A disabled button serves as a section title: it shows the text but cannot be clicked.
        /// </summary>
        private Microsoft.Office.Tools.Ribbon.RibbonButton Heading(string text)
        {
            var heading = Factory.CreateRibbonButton();
            heading.Label = text;
            heading.Enabled = false;

            return heading;
        }

        /// <summary>
        /// Any failure reading the recent files is logged at verbose level and gives an empty list,
        /// which leaves the Recent files section out instead of stopping the menu from opening.
        /// </summary>
        private static IReadOnlyList<string> SafeRecentFiles()
        {
            try {
                return MyPA.Mail.RecentFiles.Read(8);
            }
            catch (Exception e) {
                Logger.LogVerbose("Could not read the recent files for Attach: " + e.Message);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Holds the attachment list for this ribbon instance; once set, even to an empty list,
        /// later openings of Attach reuse it without reading mail again.
        /// </summary>
        private IReadOnlyList<MyPA.Mail.MailAttachmentItem> _filesFromMail;
        /// <summary>
        /// The store is chosen in steps: the send-using account's delivery store, then the
        /// session's default store when that is null or empty; each COM read has its own catch, so
        /// a failure moves to the next step. With no planner or no store id the cached result is an
        /// empty array; otherwise the planner is asked for the latest twelve attachments. A thrown
        /// error is logged and also caches an empty array, and the final ?? covers a null result
        /// from the planner.
        /// </summary>
        private IReadOnlyList<MyPA.Mail.MailAttachmentItem> FilesFromMail(
            Outlook.MailItem mail)
        {
            if (_filesFromMail != null) return _filesFromMail;

            var planner = MyPA.Planner.Singleton;
            string storeId = null;
            try { storeId = mail?.SendUsingAccount?.DeliveryStore?.StoreID; }
            catch { }
            if (string.IsNullOrEmpty(storeId)) {
                try { storeId = Globals.ThisAddIn.Application.Session.DefaultStore.StoreID; }
                catch { }
            }
            try {
                _filesFromMail = planner != null && storeId != null
                    ? planner.ReadLatestAttachments(storeId, 12)
                    : Array.Empty<MyPA.Mail.MailAttachmentItem>();
            }
            catch (Exception e) {
                Logger.LogError("Could not read the files in recent mail for Attach.", e);
                _filesFromMail = Array.Empty<MyPA.Mail.MailAttachmentItem>();
            }
            return _filesFromMail ?? (_filesFromMail = Array.Empty<MyPA.Mail.MailAttachmentItem>());
        }

        /// <summary>
        /// Several files can be picked at once; a cancelled dialog attaches nothing, and the using
        /// block disposes the dialog either way.
        /// </summary>
        private void Browse(Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            using (var dialog = new OpenFileDialog()) {
                dialog.Multiselect = true;
                dialog.Title = "Attach files";

                if (dialog.ShowDialog() == DialogResult.OK)
                    AttachPaths(e, dialog.FileNames);
            }
        }

        /// <summary>
        /// The planner saves the attachment out to a file, addressed by its message's EntryId and
        /// StoreId and its position, and that path is then attached like any file from disk. A null
        /// path shows an information box and attaches nothing; with no planner the click does
        /// nothing.
        /// </summary>
        private void AttachFromMail(Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e,
            MyPA.Mail.MailAttachmentItem file)
        {
            var planner = MyPA.Planner.Singleton;
            if (planner == null) return;

            var path = planner.SaveAttachmentForOpening(
                file.Message.EntryId, file.Message.StoreId, file.File.Position);
            if (path == null) {
                System.Windows.Forms.MessageBox.Show(
                    file.File.Name + " could not be taken from its email. "
                    + "Try attaching it from the email in Outlook.",
                    "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            AttachPaths(e, new[] { path });
        }

        // Outlook copies the file bytes into the new mail at this moment (olByValue);
        // after that the mail keeps working with no reference back to disk.
        private static void AttachPaths(Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e,
            IEnumerable<string> paths)
        {
            var mail = ResolveComposeItem(e);
            // With no compose mail the user is told and no file is attached.
            if (mail == null) { SayNoEmail(); return; }

            Outlook.Attachments attachments = null;
            try {
                attachments = mail.Attachments;
                // Paths that no longer exist are skipped without a message; a file that fails to
                // attach is logged and the loop carries on, so a batch can end partly attached.
                // Each Attachment and the collection are released in finally blocks whatever
                // happens.
                foreach (var path in paths.Where(System.IO.File.Exists)) {
                    Outlook.Attachment attached = null;
                    try {
                        attached = attachments.Add(path, Outlook.OlAttachmentType.olByValue,
                            Type.Missing, System.IO.Path.GetFileName(path));
                    }
                    catch (Exception e2) {
                        Logger.LogError("Could not attach " + System.IO.Path.GetFileName(path) + ".", e2);
                    }
                    finally {
                        if (attached != null) Marshal.ReleaseComObject(attached);
                    }
                }
            }
            finally {
                if (attachments != null) Marshal.ReleaseComObject(attachments);
            }
        }

        /// <summary>
        /// The menu is rebuilt on every opening, and now is read once at that moment, so the fixed
        /// options work from it: opened at 15:30 the list offers Later today at 17:00, opened at
        /// 16:05 it does not. This time next week is now plus seven days, to the minute. The next
        /// working morning comes from MailSendChecks and is shown with its weekday and time.
        /// </summary>
        private void sendLaterMenu_ItemsLoading(object sender,
            Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            sendLaterMenu.Items.Clear();

            var now = DateTime.Now;
            var morning = MyPA.Mail.MailSendChecks.NextWorkingMorning(now);

            if (now.Hour < 16)
                AddSendOption("Later today, 17:00", () => now.Date.AddHours(17));
            AddSendOption("Next working morning, " + morning.ToString("ddd HH:mm",
                    CultureInfo.CurrentCulture), () => morning);
            AddSendOption("This time next week", () => now.AddDays(7));
            // Opens SendAtWindow starting from the mail's current deferred time, or the next
            // working morning when none is set; a cancelled window yields null, which
            // AddSendOption drops.
            AddSendOption("At a time…", () =>
            {
                DateTime picked;
                var current = SendAtOf(ResolveComposeItem(e));
                return MyPA.Mail.Compose.SendAtWindow.Ask(current ?? morning, out picked)
                    ? (DateTime?)picked : null;
            });

            // Straight away is offered only when the mail already has a deferred time to clear.
            if (SendAtOf(ResolveComposeItem(e)) != null) {
                sendLaterMenu.Items.Add(Factory.CreateRibbonSeparator());
                AddSendOption("Straight away", () => null);
            }
        }

        /// <summary>
        /// The option's function runs only on click, so At a time asks at that moment. A null
        /// result means cancelled and is ignored, except for Straight away, whose null is how it
        /// clears the delay; the test is on the label text, so the two strings must stay identical.
        /// </summary>
        private void AddSendOption(string label, Func<DateTime?> when)
        {
            var button = Factory.CreateRibbonButton();
            button.Label = label;
            button.Click += (s, a) =>
            {
                var at = when();
                if (at != null || label == "Straight away")
                    SetSendAt(a, at);
            };
            sendLaterMenu.Items.Add(button);
        }

        // Outlook reads a deferred delivery time in the year 4501 as no delay;
        // a time that cannot be read counts as no delay as well.
        private static readonly DateTime NoDeferredDelivery = new DateTime(4501, 1, 1);
        /// <summary>
        /// Gives the mail's deferred time only when its year is before 4500, so the 4501 no-delay
        /// value, a null mail or a read that throws all come back as null.
        /// </summary>
        private static DateTime? SendAtOf(Outlook.MailItem mail)
        {
            try {
                var at = mail?.DeferredDeliveryTime;
                return at.HasValue && at.Value.Year < 4500 ? at : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the chosen time, or the no-delay date for null, and then updates the menu label;
        /// a failed write is logged and the label keeps its old text.
        /// </summary>
        private void SetSendAt(Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e,
            DateTime? when)
        {
            var mail = ResolveComposeItem(e);
            if (mail == null) { SayNoEmail(); return; }

            try {
                // "Straight away" writes the 4501 date that Outlook reads as no delay.
                mail.DeferredDeliveryTime = when ?? NoDeferredDelivery;
                ShowSendAt(when);
            }
            catch (Exception e2) {
                Logger.LogError("Could not set when the email is sent.", e2);
            }
        }

        /// <summary>
        /// A send later today shows only the time, any other day shows weekday and time in the
        /// current culture; null restores the plain Send Later label.
        /// </summary>
        private void ShowSendAt(DateTime? when)
        {
            sendLaterMenu.Label = when == null
                ? "Send Later"
                : "Sends " + when.Value.ToString(
                    when.Value.Date == DateTime.Today ? "HH:mm" : "ddd HH:mm",
                    CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Minutes of work given to a follow-up task whose duration is zero or less.
        /// </summary>
        private const int DefaultFollowUpMinutes = 5;
        private const string TargetMenuIdleLabel = "Target Date (Follow up)";
        private const string DefaultTargetDescription = "tomorrow";

        /// <summary>
        /// The follow-up choice kept between clicks: the planner call that flags an item, the words
        /// describing it, and categories to add on send. Only Apply sets the categories. Turning
        /// follow-up off leaves the flag choice in place, so turning it back on reuses the last
        /// target.
        /// </summary>
        private Action<MyPA.Planner, Outlook.MailItem> _chosenFlag;
        private string _chosenWhen;
        private string _chosenCategories;

        /// <summary>
        /// Turning on drops any link, falls back to tomorrow when no target has been chosen yet,
        /// and registers on the current mail; turning off withdraws the registration and unflags
        /// the draft.
        /// </summary>
        private void followUpToggle_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            var on = followUpToggle.Checked;
            targetMenu.Enabled = on;

            if (on) {
                ClearLinkState();
                if (_chosenFlag == null) {
                    _chosenFlag = (planner, mail) => planner.FlagItemForTomorrow(mail, true);
                    _chosenWhen = DefaultTargetDescription;
                }
                RegisterFollowUp(e);
            }
            else
                ForgetFollowUp(e);
        }

        /// <summary>
        /// Each date button passes Target its description and a planner call; the boolean arguments
        /// are what set apart buttons sharing one planner method, such as Tomorrow and Today and
        /// Tomorrow.
        /// </summary>
        private void flagTodayBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "today", (planner, mail) => planner.FlagItemForToday(mail));

        private void flagNextDayBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, DefaultTargetDescription,
                (planner, mail) => planner.FlagItemForTomorrow(mail, true));

        private void flagByNextDayBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "by tomorrow",
                (planner, mail) => planner.FlagItemForTomorrow(mail, false));

        private void flagThisWorkWeekBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "this week", (planner, mail) => planner.FlagItemForEndOfWeek(mail, true));

        private void flagNextWorkWeekBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "next week",
                (planner, mail) => planner.FlagItemForNextWeek(mail, true, true));

        private void flagByEndOfNextWeekBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "by the end of next week",
                (planner, mail) => planner.FlagItemForNextWeek(mail, false, true));

        private void flagThisWeekBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "this week and weekend",
                (planner, mail) => planner.FlagItemForEndOfWeek(mail, false));

        private void flagThisWeekendBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "this weekend", (planner, mail) => planner.FlagItemForWeekend(mail));

        private void flagNextWeekBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "next week and weekend",
                (planner, mail) => planner.FlagItemForNextWeek(mail, true, false));

        private void flagThisMonthBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "this month", (planner, mail) => planner.FlagItemForThisMonth(mail));

        private void flagNextMonthBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e) =>
            Target(e, "next month", (planner, mail) => planner.FlagItemForNextMonth(mail));

        private void flagForDateBtn_Click(
            object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            // The compose mail is needed first, both for its current flag dates and for its
            // subject in the date window.
            var mail = ResolveComposeItem(e);
            if (mail == null) { SayNoEmail(); return; }

            // The mail's existing flag dates are what the date window starts from.
            DateTime? existingStart;
            DateTime? existingDue;
            TimeSpan? existingTime;
            GetFlagDates(mail, out existingStart, out existingDue, out existingTime);

            string subject = null;
            try { subject = mail.Subject; }
            catch { }

            DateTime newStart, newDue;
            TimeSpan? time;
            // Cancelling the window leaves the current target and registration untouched; picked
            // dates go into a flag call that closes over the new start, due and optional time.
            if (!TargetDateWindow.Ask(null, subject, existingStart, existingDue,
                    existingTime, out newStart, out newDue, out time))
                return;

            Target(e, "a specific date",
                (planner, item) => planner.FlagItemForDate(item, newStart, newDue, time));
        }

        // Remembers the target date and turns following up on if it was off.
        private void Target(Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e,
            string when, Action<MyPA.Planner, Outlook.MailItem> flag)
        {
            // The new choice replaces any earlier one and any link is dropped; registration runs
            // again on every pick, even when the toggle was already on.
            _chosenFlag = flag;
            _chosenWhen = when;
            ClearLinkState();

            if (!followUpToggle.Checked) {
                followUpToggle.Checked = true;
                targetMenu.Enabled = true;
            }

            RegisterFollowUp(e);
        }

        private void RegisterFollowUp(Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            // Resolves the mail from the click; Apply calls the mail overload directly because it
            // already holds the mail.
            RegisterFollowUp(ResolveComposeItem(e));
        }

        private void RegisterFollowUp(Outlook.MailItem mail)
        {
            // Nothing is registered without a mail, where the user is told, without a planner, or
            // with no flag chosen. The flag, the words and the categories are copied into locals
            // so the Send callback uses the values of this moment even if the fields change before
            // sending.
            if (mail == null) { SayNoEmail(); return; }

            var planner = MyPA.Planner.Singleton;
            if (planner == null) return;

            var flag = _chosenFlag;
            var when = _chosenWhen ?? DefaultTargetDescription;
            if (flag == null)
                return; // following up is off
            var categories = _chosenCategories;

            try {
                // On Send the callback works on the sent copy: it adds the categories, then asks
                // the planner for an open task on the thread. With one, that task is flagged, set
                // waiting and given work in place of the sent email, and its COM object is
                // released; otherwise the sent email itself becomes the task.
                planner.RegisterFollowUpOnSend(mail, when, sent =>
                {
                    var item = sent as Outlook.MailItem;
                    if (item == null) return;

                    AddCategories(item, categories);

                    // A sent email whose thread is already an open task makes that
                    // task the chase instead of becoming a task of its own.
                    var chase = planner.OpenThreadTask(item);
                    if (chase == null) {
                        markAsTask(item);
                        return;
                    }

                    try {
                        Logger.LogInfo("Follow-up " + when + ": the thread is already the"
                            + " task '" + chase.Subject + "', so that task is the chase.");
                        markAsTask(chase);
                    }
                    finally {
                        Marshal.ReleaseComObject(chase);
                    }
                });
            }
            catch (Exception e2) {
                // A failed registration is logged and shown, and the method returns before the
                // label changes; the toggle stays checked.
                Logger.LogError("Could not set a follow-up " + when
                    + " on the email being written.", e2);
                System.Windows.Forms.MessageBox.Show("Unable to set the follow-up: " + e2.Message,
                    "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // When the thread is already an open task, the label names the task
            // it will update; otherwise the draft itself is flagged now.
            var existing = ThreadTaskTitle(planner, mail);
            // Flagging the draft runs with replanning suspended; a draft that refuses the flag is
            // only logged, because the Send callback still flags the sent copy.
            if (existing == null) {
                try {
                    using (ReplanCoordinator.SuspendReplanning(false))
                        markAsTask(mail);
                }
                catch (Exception e3) {
                    Logger.LogVerbose("The draft would not take the follow-up flag; the sent copy will: " + e3.Message);
                }
                SetTargetLabel("Target Date: " + when);
            }
            else
                SetTargetLabel("Target Date: " + when + " (updates '" + Shorten(existing) + "')");

            // Flags the item, marks it waiting, and gives it five minutes of work
            // unless it already has some.
            void markAsTask(Outlook.MailItem chaser)
            {
                flag(planner, chaser);
                planner.UpdateTaskStatus(chaser, Outlook.OlTaskStatus.olTaskWaiting, true);
                if (planner.GetTaskDuration(chaser) <= TimeSpan.Zero)
                    planner.SetWorkToDo(DefaultFollowUpMinutes, chaser);
            }
        }

        // Withdraws the registration and takes the flag off the draft.
        private void ForgetFollowUp(Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            // Withdrawal is keyed by the draft's EntryID. The two steps have separate catches, so
            // the flag is still cleared when withdrawal fails, and the label resets even with no
            // mail or planner.
            var mail = ResolveComposeItem(e);
            var planner = MyPA.Planner.Singleton;
            if (mail != null && planner != null) {
                try {
                    planner.ForgetFollowUp(mail.EntryID);
                }
                catch (Exception e2) {
                    Logger.LogError("Could not withdraw the follow-up on the email being written.", e2);
                }
                try {
                    if (mail.IsMarkedAsTask)
                        mail.ClearTaskFlag();
                }
                catch (Exception e3) {
                    Logger.LogVerbose("The draft would not give up its flag: " + e3.Message);
                }
            }

            SetTargetLabel(TargetMenuIdleLabel);
        }

        // Linking and following up compete for the same send, so the two buttons
        // switch each other off.
        private void linkTaskToggle_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            // Unchecking withdraws the link. Checking needs a mail, a planner and a picked task;
            // when any is missing or the picker is cancelled the toggle is set back off, so it
            // does not show a link that was not made.
            if (!linkTaskToggle.Checked) { ForgetLink(e); return; }

            var mail = ResolveComposeItem(e);
            var planner = MyPA.Planner.Singleton;
            if (mail == null || planner == null) {
                linkTaskToggle.Checked = false;
                if (mail == null) SayNoEmail();
                return;
            }

            var chosen = PickTask(planner, mail);
            if (chosen == null) { linkTaskToggle.Checked = false; return; }

            // Linking turns following up off.
            if (followUpToggle.Checked) {
                // Follow-up is withdrawn before the link registers, so the draft loses its flag
                // before the link is registered.
                followUpToggle.Checked = false;
                targetMenu.Enabled = false;
                ForgetFollowUp(e);
            }
            LinkTo(planner, mail, chosen);
        }

        private void LinkTo(MyPA.Planner planner, Outlook.MailItem mail,
            MyPA.Tasks.TaskLinkCandidate chosen)
        {
            // On Send the callback adds the categories and, with replanning suspended, promotes an
            // email task that needs it, then makes sure the task has a key. An empty key is logged
            // and no link is made; otherwise the sent mail is linked by that key. A registration
            // failure is logged, shown, and turns the toggle off.
            var title = chosen.Task.Title ?? "(untitled)";
            var categories = _chosenCategories;

            // The link is made when the email is sent; an email task is promoted
            // to a task of its own first where it needs to be.
            try {
                planner.RegisterFollowUpOnSend(mail, "linked to '" + title + "'", sent =>
                {
                    var item = sent as Outlook.MailItem;
                    if (item == null) return;

                    AddCategories(item, categories);

                    using (ReplanCoordinator.SuspendReplanning(true)) {
                        var task = chosen.NeedsPromotion
                            ? planner.PromoteEmailTask(chosen.Task)
                            : chosen.Task;
                        var key = planner.EnsureTaskKey(task);
                        if (string.IsNullOrEmpty(key)) {
                            Logger.LogError("Could not link the sent email to '" + title
                                + "': the task is no longer there.");
                            return;
                        }
                        planner.LinkMailToTask(item, key, false);
                    }
                });
            }
            catch (Exception e) {
                Logger.LogError("Could not link the email being written to '"
                    + title + "'.", e);
                System.Windows.Forms.MessageBox.Show("Unable to link the email: " + e.Message,
                    "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                linkTaskToggle.Checked = false;
                return;
            }

            SetLinkLabel("Linked: " + Shorten(title));
        }

        private void LinkToAppointment(MyPA.Planner planner, Outlook.MailItem mail,
            MyPA.Tasks.AppointmentLinkCandidate chosen)
        {
            // Title and store key are read now, before sending. With no key the Send callback
            // returns at once and adds no categories either; unlike a task, an appointment is not
            // promoted first.
            var title = chosen.Appointment?.Title ?? "(untitled)";
            var key = chosen.Appointment?.StoreKey;
            var categories = _chosenCategories;

            try {
                planner.RegisterFollowUpOnSend(mail, "linked to '" + title + "'", sent =>
                {
                    var item = sent as Outlook.MailItem;
                    if (item == null || string.IsNullOrEmpty(key)) return;

                    AddCategories(item, categories);

                    using (ReplanCoordinator.SuspendReplanning(true))
                        planner.LinkMailToAppointment(item, key, false);
                });
            }
            catch (Exception e) {
                Logger.LogError("Could not link the email being written to the appointment '"
                    + title + "'.", e);
                System.Windows.Forms.MessageBox.Show("Unable to link the email: " + e.Message,
                    "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                linkTaskToggle.Checked = false;
                return;
            }

            SetLinkLabel("Linked: " + Shorten(title));
        }

        // Applied when the email is sent, not when the categories are chosen.
        private static void AddCategories(Outlook.MailItem item, string categories)
        {
            // Nothing happens for a null item or blank categories. Both lists split on commas and
            // semicolons and are trimmed, then joined with ", " with case-insensitive duplicates
            // dropped: existing "Red; Blue" plus chosen "blue,Green" gives Red, Blue and Green.
            // The item is saved after writing, and any failure is logged.
            if (item == null || string.IsNullOrWhiteSpace(categories)) return;
            try {
                // What the user has already put on it stays; the ribbon's own
                // categories are added to that, once each.
                var existing = (item.Categories ?? string.Empty).Split(
                    new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Trim());
                var wanted = categories.Split(
                    new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Trim());
                item.Categories = string.Join(", ",
                    existing.Concat(wanted).Where(c => c.Length > 0)
                        .Distinct(System.StringComparer.OrdinalIgnoreCase));
                item.Save();
            }
            catch (Exception e) {
                Logger.LogError("Could not set the categories on the sent email.", e);
            }
        }

        // Linking and following up are either/or (the toggles switch each other
        // off), but a mail can still carry categories with neither on. Nothing is
        // written now, so nothing of them survives a Discard or never sending.
        private void RegisterCategoriesOnly(MyPA.Planner planner, Outlook.MailItem mail)
        {
            // Blank categories register nothing; otherwise the Send callback only adds the
            // categories, described with their raw text.
            var categories = _chosenCategories;
            if (string.IsNullOrWhiteSpace(categories)) return;
            try {
                planner.RegisterFollowUpOnSend(mail, "categorised " + categories,
                    sent => AddCategories(sent as Outlook.MailItem, categories));
            }
            catch (Exception e) {
                Logger.LogError("Could not record the categories for the email being written.", e);
            }
        }

        private static MyPA.Tasks.TaskLinkCandidate PickTask(
            MyPA.Planner planner, Outlook.MailItem mail)
        {
            // The wait cursor is restored in finally even when ranking throws. Ranking runs over
            // the planner's task snapshot, or an empty list when the store or snapshot is null,
            // scoped to the draft's own store.
            Cursor.Current = Cursors.WaitCursor;
            IReadOnlyList<MyPA.Tasks.TaskLinkCandidate> candidates;
            try {
                var context = planner.DescribeForLinking(new[] { mail });
                candidates = MyPA.Tasks.TaskLinkRanking.Rank(
                    planner.Store?.Snapshot()?.Tasks ?? Array.Empty<OutlookTask>(),
                    context, accountEntryId: StoreIdOf(mail), excludeIds: null, now: DateTime.Now);
            }
            finally {
                Cursor.Current = Cursors.Default;
            }

            // With no candidates the user is told and null returned; otherwise the window's choice
            // is returned only when it closes with true.
            if (candidates.Count == 0) {
                System.Windows.Forms.MessageBox.Show(
                    "There are no open tasks in this mailbox to link to.",
                    "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            var window = new LinkToTaskWindow(candidates, null,
                "Which task is this email about?",
                offerTime: false, preferAppointments: false);
            return window.ShowDialog() == true ? window.SelectedCandidate : null;
        }

        private void ForgetLink(Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            // Withdraws by EntryID, then clears the toggle and label whether or not withdrawal
            // worked or a mail was found.
            var mail = ResolveComposeItem(e);
            var planner = MyPA.Planner.Singleton;
            if (mail != null && planner != null) {
                try {
                    planner.ForgetFollowUp(mail.EntryID);
                }
                catch (Exception e2) {
                    Logger.LogError("Could not withdraw the link on the email being written.", e2);
                }
            }
            ClearLinkState();
        }

        private void ClearLinkState()
        {
            // Errors from the ribbon control are swallowed here and in the label setters, so
            // clearing state cannot stop the step that called it.
            try { linkTaskToggle.Checked = false; }
            catch { }

            SetLinkLabel(LinkIdleLabel);
        }

        private void SetLinkLabel(string label)
        {
            try { linkTaskToggle.Label = label; }
            catch { }
        }

        private const string LinkIdleLabel = "Link";

        // The subject of the open thread task the draft belongs to, or null when
        // its thread is not on the task list.
        private static string ThreadTaskTitle(MyPA.Planner planner, Outlook.MailItem draft)
        {
            // Only the first open thread flag counts; a blank subject becomes "(no subject)". An
            // error is logged at verbose level and treated as no thread task, so the draft is then
            // flagged straight away.
            try {
                foreach (var flag in planner.FindOpenThreadFlags(draft))
                    return string.IsNullOrWhiteSpace(flag.Subject) ? "(no subject)" : flag.Subject;
            }
            catch (Exception e) {
                Logger.LogVerbose("Could not read the thread of the email being written: " + e.Message);
            }
            return null;
        }

        private static string Shorten(string text)
        {
            // A 30-character title becomes its first 27 characters plus an ellipsis, 28 in all; 28
            // or fewer pass unchanged, and so does null.
            const int limit = 28;
            return !string.IsNullOrEmpty(text) && text.Length > limit
                ? text.Substring(0, limit - 1) + "…"
                : text;
        }

        // The store of the folder the draft is in, which for a mail written in a
        // shared mailbox is that mailbox rather than the default one.
        private static string StoreIdOf(Outlook.MailItem mail)
        {
            Outlook.MAPIFolder parent = null;

            Outlook.Store store = null;

            // Any COM failure gives null; store and folder are released in finally in reverse
            // order of fetching.
            try {
                parent = mail?.Parent as Outlook.MAPIFolder;
                store = parent?.Store;
                return store?.StoreID;
            }
            catch { return null; }
            finally {
                if (store != null) Marshal.ReleaseComObject(store);
                if (parent != null) Marshal.ReleaseComObject(parent);
            }
        }

        private void SetTargetLabel(string label)
        {
            try { targetMenu.Label = label; }
            catch { }
        }

        private static void SayNoEmail() =>
            System.Windows.Forms.MessageBox.Show(
                "Open the email you are writing before setting a follow-up on it.",
                "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The mail from the ribbon's inspector or inline response, else from the
        // active inspector.
        private static Outlook.MailItem ResolveComposeItem(
            Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            // Tries the ribbon's inspector, then an explorer's inline reply, then the active
            // inspector; a non-mail item or any COM error gives null, which callers treat as no
            // email open.
            try {
                var context = e?.Control?.Context;

                if (context is Outlook.Inspector inspector)
                    return inspector.CurrentItem as Outlook.MailItem;

                if (context is Outlook.Explorer explorer)
                    return explorer.ActiveInlineResponse as Outlook.MailItem;

                var active = Globals.ThisAddIn.Application.ActiveInspector();
                return active?.CurrentItem as Outlook.MailItem;
            }
            catch { return null; }
        }

        // Intents for new mails whose ribbon has not loaded yet, keyed by their
        // inspector; the ribbon's Load claims the one waiting for it.
        private static readonly List<KeyValuePair<Outlook.Inspector, NewMailIntent>> PendingIntents =
            new List<KeyValuePair<Outlook.Inspector, NewMailIntent>>();

        internal static void ApplyIntent(Outlook.MailItem mail, NewMailIntent intent)
        {
            // Null or empty intents, and mails with no inspector, are ignored. A failed ribbon
            // lookup counts as not loaded yet, so the intent is queued under lock for Load to find
            // by its inspector.
            if (mail == null || intent == null || intent.IsNone) return;

            Outlook.Inspector inspector = null;
            try { inspector = mail.GetInspector; }
            catch { }
            if (inspector == null) return;

            PAComposeRibbon ribbon = null;
            try { ribbon = Globals.Ribbons[inspector].PAComposeRibbon; }
            catch { }

            if (ribbon != null) { ribbon.Apply(mail, intent); return; }

            lock (PendingIntents)
                PendingIntents.Add(
                    new KeyValuePair<Outlook.Inspector, NewMailIntent>(inspector, intent));
        }

        private void PAComposeRibbon_Load(object sender, Microsoft.Office.Tools.Ribbon.RibbonUIEventArgs e)
        {
            // Only inspector-hosted ribbons take intents. The first entry for this inspector is
            // removed under lock, so each queued intent is applied at most once.
            var inspector = Context as Outlook.Inspector;
            if (inspector == null) return;

            NewMailIntent pending = null;
            lock (PendingIntents) {
                var found = PendingIntents.FindIndex(p => p.Key == inspector);
                if (found >= 0) { pending = PendingIntents[found].Value; PendingIntents.RemoveAt(found); }
            }
            if (pending == null) return;

            Outlook.MailItem mail = null;
            try { mail = inspector.CurrentItem as Outlook.MailItem; } catch { }
            // Apply returns at once when the inspector's item is not a mail.
            Apply(mail, pending);
        }

        // A new mail that carries a link, a follow-up or categories. The target
        // takes the same path a Target Date choice does, which turns the toggle
        // on and registers on Send.
        private void Apply(Outlook.MailItem mail, NewMailIntent intent)
        {
            var planner = MyPA.Planner.Singleton;
            if (planner == null || mail == null) return;

            // Categories are stored first so the link, follow-up and categories-only callbacks all
            // pick them up. A task link wins when both link fields are set.
            _chosenCategories = intent.Categories;

            // A link is the whole job, so the follow-up toggle stays off and the
            // categories go with it when the link lands.
            if (intent.LinkTo != null || intent.LinkToAppointment != null) {
                followUpToggle.Checked = false;
                targetMenu.Enabled = false;
                linkTaskToggle.Checked = true;
                if (intent.LinkTo != null)
                    LinkTo(planner, mail, intent.LinkTo);
                else
                    LinkToAppointment(planner, mail, intent.LinkToAppointment);
                return;
            }

            if (intent.FollowUp == null) {
                // Categories with no follow-up: registered for Send only.
                RegisterCategoriesOnly(planner, mail);
                return;
            }

            // The requested date defaults to tomorrow and matters only to the dated branch of
            // FlagFor and DescribeWhen.
            var when = intent.FollowUp.Value;
            var day = intent.FollowUpDate ?? DateTime.Today.AddDays(1);

            _chosenWhen = DescribeWhen(when, day);
            _chosenFlag = FlagFor(when, day);
            ClearLinkState();

            // Same state the toggle has when someone ticks it: on, with the menu unlocked.
            followUpToggle.Checked = true;
            targetMenu.Enabled = true;

            RegisterFollowUp(mail);
        }

        // The words the follow-up is registered with; a dated one shows the date.
        private static string DescribeWhen(FollowUpWhen when, DateTime date)
        {
            // Named values map to fixed words; any other value gives "on" plus weekday, day and
            // short month in the current culture.
            switch (when) {
                case FollowUpWhen.Today: return "today";
                case FollowUpWhen.Tomorrow: return DefaultTargetDescription;
                case FollowUpWhen.ThisWeek: return "this week";
                case FollowUpWhen.NextWeek: return "next week";
                case FollowUpWhen.ThisMonth: return "this month";
                case FollowUpWhen.NextMonth: return "next month";
                default: return "on " + date.ToString("ddd d MMM", CultureInfo.CurrentCulture);
            }
        }

        // The same targets the Target Date menu offers; the dated branch closes
        // over the asked-for date.
        private static Action<MyPA.Planner, Outlook.MailItem> FlagFor(
            FollowUpWhen when, DateTime date)
        {
            // Any other value flags start and due on the requested day with no time; the date's
            // time part is dropped.
            switch (when) {
                case FollowUpWhen.Today: return (p, m) => p.FlagItemForToday(m);
                case FollowUpWhen.Tomorrow: return (p, m) => p.FlagItemForTomorrow(m, true);
                case FollowUpWhen.ThisWeek: return (p, m) => p.FlagItemForEndOfWeek(m, true);
                case FollowUpWhen.NextWeek: return (p, m) => p.FlagItemForNextWeek(m, true, true);
                case FollowUpWhen.ThisMonth: return (p, m) => p.FlagItemForThisMonth(m);
                case FollowUpWhen.NextMonth: return (p, m) => p.FlagItemForNextMonth(m);
                default:
                    return (p, m) => p.FlagItemForDate(m, date.Date, date.Date, null);
            }
        }

        // The flag's start and due dates when the mail is marked as a task, and
        // the reminder's time of day when a reminder is set.
        private static void GetFlagDates(Outlook.MailItem mail, out DateTime? start,
            out DateTime? due, out TimeSpan? reminder)
        {
            // All three start null, so an unflagged mail or a COM error leaves the date window
            // with no starting dates; only the reminder's time of day is kept.
            start = null;
            due = null;
            reminder = null;

            try {
                if (mail.IsMarkedAsTask) {
                    // Dates from 2100 on are Outlook's "not set".
                    if (mail.TaskStartDate.Year < 2100) start = mail.TaskStartDate.Date;
                    if (mail.TaskDueDate.Year < 2100) due = mail.TaskDueDate.Date;
                }

                if (mail.ReminderSet && mail.ReminderTime.Year < 2100)
                    reminder = mail.ReminderTime.TimeOfDay;
            }
            catch { }
        }
    }
}
