using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using MyPA.Agenda;
using MyPA.Contacts;
using MyPA.Tasks;

namespace MyPA
{
    public partial class AgendaWindow
    {
        #region Contact Book and task contacts

        /// <summary>Serves the Contact Book tab's requests for a new task or appointment, the board and the day.</summary>
        private void HookContactBook()
        {
            ContactBookControl.NewTaskForContactRequested += ContactBook_NewTaskRequested;
            ContactBookControl.NewAppointmentForContactRequested += ContactBook_NewAppointmentRequested;
            ContactBookControl.ShowTaskInBoardRequested += ContactBook_ShowTaskInBoardRequested;
            ContactBookControl.ShowInDayPlanRequested += ContactBook_ShowInDayPlanRequested;
        }

        private void UnhookContactBook()
        {
            ContactBookControl.NewTaskForContactRequested -= ContactBook_NewTaskRequested;
            ContactBookControl.NewAppointmentForContactRequested -= ContactBook_NewAppointmentRequested;
            ContactBookControl.ShowTaskInBoardRequested -= ContactBook_ShowTaskInBoardRequested;
            ContactBookControl.ShowInDayPlanRequested -= ContactBook_ShowInDayPlanRequested;
        }

        private void ContactBook_NewTaskRequested(object sender, ContactComposeRequest request)
        {
            ShowTaskComposer(request.Anchor ?? (object)this);
            _taskComposer?.PrefillPeople(request.People.Select(p => p.Key));
        }

        private void ContactBook_NewAppointmentRequested(object sender, ContactComposeRequest request)
        {
            ShowAppointmentComposer(request.Anchor ?? (object)this);
            _appointmentComposer?.PrefillPeople(request.People.Select(p => p.Key));
        }

        private void ContactBook_ShowTaskInBoardRequested(object sender, OutlookTask task) => ShowTaskInBoard(task);

        /// <summary>
        /// An appointment opens on its day; a task on its first upcoming appointment, else on its
        /// due date (see <see cref="ContactBookItemReveal"/>).
        /// </summary>
        private void ContactBook_ShowInDayPlanRequested(object sender, ContactItemCard card)
            => new ContactBookItemReveal { card = card, window = this }.Run();

        /// <summary>Opens the Contact Book on one person, with a way back to the tab the request came from.</summary>
        private void ShowInContactBook(string key)
        {
            if (_viewModel?.ContactBook == null || string.IsNullOrEmpty(key)) return;
            AgendaWeighting back = _viewModel.Weighting;
            _viewModel.Weighting = AgendaWeighting.Contacts;
            _viewModel.ContactBook.Reveal(key, "Back", () => _viewModel.Weighting = back);
        }

        /// <summary>
        /// The Contacts pop-up: the people on the given tasks, edited as chips and written to
        /// every task. From a card it opens under the card; otherwise under the anchor, or
        /// centred on the window without one.
        /// </summary>
        private void ShowAssociatedContacts(IReadOnlyList<OutlookTask> tasks, FrameworkElement anchor, bool fromCard = false)
        {
            List<OutlookTask> chosen = (tasks ?? Array.Empty<OutlookTask>()).Where(t => t != null).ToList();
            if (chosen.Count == 0) return;

            var model = new AssociatedContactsViewModel(chosen,
                () => Planner.Singleton?.Contacts?.Snapshot() ?? ContactBookSnapshot.Empty,
                (task, keys) => TaskCommands.SetContacts(task, keys));
            var panel = new AssociatedContactsPanel { DataContext = model };
            panel.CloseRequested += (s, e) => ContactsPopup.IsOpen = false;
            panel.PersonClicked += (s, key) =>
            {
                ContactsPopup.IsOpen = false;
                ShowInContactBook(key);
            };

            _contactsAnchor = anchor;
            _contactsTaskIds = chosen.Select(t => t.Id).ToList();
            ContactsPopup.Child = panel;
            ContactsPopup.PlacementTarget = anchor ?? (UIElement)this;
            ContactsPopup.Placement = fromCard || anchor != null ? PlacementMode.Bottom : PlacementMode.Center;
            ContactsPopup.IsOpen = true;
        }

        #endregion
    }
}
