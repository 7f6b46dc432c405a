using System;
using System.Linq;
using System.Windows.Input;
using MyPA.Mail;

namespace MyPA
{
    public partial class AgendaWindow
    {
        #region Thread pop-up

        /// <summary>A click this soon after the pop-up closed is taken as the click that closed it.</summary>
        private static readonly TimeSpan ThreadCloseClickWindow = TimeSpan.FromMilliseconds(400);

        /// <summary>The task whose thread the open pop-up shows; null while it is closed.</summary>
        private string ThreadPopupTaskId =>
            ThreadPopup != null && ThreadPopup.IsOpen ? (ThreadPopupHost?.Content as ThreadViewModel)?.Task?.Id : null;

        /// <summary>True when the pop-up showing this task's thread has only just closed.</summary>
        private bool ThreadPopupJustClosedFor(string taskId) =>
            taskId != null
            && string.Equals(_threadClosedForTaskId, taskId, StringComparison.Ordinal)
            && DateTime.UtcNow - _threadClosedAtUtc < ThreadCloseClickWindow;

        /// <summary>
        /// An email card opens the newest message of its conversation; with no conversation to
        /// read, the task item itself is opened.
        /// </summary>
        private void OpenLatestThreadMessage(TaskCardViewModel card)
        {
            Planner planner = Planner.Singleton;
            if (card?.Source == null || planner == null) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var latest = planner.ReadConversation(card.Source)?
                    .Where(m => m != null && !string.IsNullOrEmpty(m.EntryId))
                    .OrderByDescending(m => m.SentAt)
                    .FirstOrDefault();
                if (latest != null && planner.OpenMessage(latest.EntryId, latest.StoreId)) return;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not open the latest message of '{card.Source.Title}'.", ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            OpenCardInOutlook(card);
        }

        /// <summary>Show all adds the rest of the thread.</summary>
        private void ThreadShowAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ((sender as System.Windows.FrameworkElement)?.DataContext as ThreadViewModel)?.ShowAll();
        }

        /// <summary>A message of the thread opens in Outlook; the click goes no further, to the block or card under it.</summary>
        private void ThreadMessage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var message = (sender as System.Windows.FrameworkElement)?.DataContext as ThreadMessageViewModel;
            if (string.IsNullOrEmpty(message?.EntryId)) return;
            e.Handled = true;
            Planner.Singleton?.OpenMessage(message.EntryId, message.StoreId);
        }

        #endregion
    }
}
