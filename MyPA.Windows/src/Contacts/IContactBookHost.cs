/*
 * Callbacks the contact book uses to reach its host: confirmations, prompts, messages, and opening
 * a new contact or a compose window. Ask returns a nullable bool, so callers must handle null as
 * well as true and false.
 */
using System.Collections.Generic;

namespace MyPA.Contacts
{
    internal interface IContactBookHost
    {
        bool Confirm(string title, string message);

        bool? Ask(string title, string message);

        void Report(string title, string message);

        void OpenNewContact(Contact prefill);

        void OpenCompose(bool meeting, IReadOnlyList<Contact> people);
    }
}
