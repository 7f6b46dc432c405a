using System;
using MyPA.Reminders;

namespace MyPA
{
    /// <summary>
    /// Event data carrying a reminder request and the card to show for it.
    /// </summary>
    internal sealed class ReminderRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are stored exactly as passed, including null, and are read-only afterwards.
        /// </summary>
        public ReminderRequestEventArgs(ReminderRequest request, ReminderCard card)
        {
            Request = request;
            Card = card;
        }

        public ReminderRequest Request { get; }

        public ReminderCard Card { get; }
    }
}
