/*
 * Immutable send-time menu entry with a label, an optional time and a custom flag. ToString
 * returns the label, so lists can show it directly.
 */
using System;
using System.Windows;
using MyPA.Mail.Reader;

namespace MyPA.Contacts
{
    /// <summary>
    /// One entry in the send-time menu.
    /// </summary>
    internal sealed class SendOption
    {
        public SendOption(string label, DateTime? at = null, bool isCustom = false)
        {
            Label = label;
            At = at;
            IsCustom = isCustom;
        }

        public string Label { get; }
        public DateTime? At { get; }
        public bool IsCustom { get; }

        public override string ToString() { return Label; }
    }
}
