using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MyPA.Mail;

namespace MyPA
{
    public partial class AgendaWindow
    {
        #region Mail view

        /// <summary>
        /// Serves the mail view's requests that reach past it: the board, the day, the Contact
        /// Book and new emails. Hooked once, on the first visit.
        /// </summary>
        private void HookMailView()
        {
            if (_mailViewHooked || MailViewControl == null) return;
            _mailViewHooked = true;

            MailViewControl.ShowOnBoardRequested += (s, mail) =>
            {
                OutlookTask task = Planner.Singleton?.FindTaskForMail(mail?.EntryId, mail?.StoreId);
                if (task != null) ShowTaskInBoard(task);
            };
            MailViewControl.DayPlanRequested += (s, when) => ShowInDayPlan(when);
            MailViewControl.ContactRequested += (s, key) => ShowInContactBook(key);
            MailViewControl.MailRequested += (s, mail) => ShowEmailComposerTo(mail.Address, mail.Subject);
            MailViewControl.AttachToNewEmailRequested += (s, item) => ShowEmailComposerWith(MailViewControl, async composer =>
            {
                Planner planner = Planner.Singleton;
                if (planner == null || item?.Message == null || item.File == null) return;
                // The attachment is saved on a worker thread, then handed to the new email as a file.
                string path = await Task.Run(() => planner.SaveAttachmentForOpening(item.Message.EntryId, item.Message.StoreId, item.File.Position));
                if (!string.IsNullOrEmpty(path)) composer.AddFiles(new[] { path });
            });
        }

        /// <summary>The order the sweep confirmation lists the actions in.</summary>
        private static readonly SweepAction[] SweepConfirmOrder =
        {
            SweepAction.CreateTask, SweepAction.LinkToTaskOrMeeting, SweepAction.MarkComplete,
            SweepAction.CompleteThreadTask, SweepAction.HandTaskBack, SweepAction.Archive,
            SweepAction.Hold, SweepAction.Delete, SweepAction.LeaveInInbox
        };

        // Set when the user ticks "don't ask again" in the sweep confirmation.
        private bool _skipSweepConfirm;

        /// <summary>
        /// The sweep's Apply: says where each action's messages will go, then carries out every
        /// row still waiting in the sweep.
        /// </summary>
        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            TriageViewModel triage = _triageViewModel;
            Planner planner = Planner.Singleton;
            if (triage == null || planner == null || !triage.CanApply) return;

            var rows = triage.Groups.SelectMany(g => g.Rows)
                .Where(r => r?.Suggestion != null && r.Suggestion.EffectiveAction != SweepAction.None)
                .ToList();
            if (rows.Count == 0) return;

            if (!_skipSweepConfirm)
            {
                var grouping = new SweepGrouping { order = SweepConfirmOrder, destinations = planner.DescribeSweepDestinations(triage.StoreId) };
                var lines = rows.GroupBy(r => r.Suggestion.EffectiveAction)
                    .OrderBy(grouping.GroupRank)
                    .Select(grouping.GroupLabel)
                    .ToList();
                var confirm = new SweepConfirmWindow(
                    rows.Count == 1 ? "Sweep 1 message?" : $"Sweep {rows.Count} messages?", lines, null) { Owner = this };
                if (confirm.ShowDialog() != true) return;
                _skipSweepConfirm = confirm.DontAskAgain;
            }

            try
            {
                await triage.ApplyAllAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError("Smart Sweep: the sweep could not be applied.", ex);
                MessageBox.Show(this, "Failed to apply sweep actions: " + ex.Message, "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
