using System;

namespace MyPA.Mail.Reader
{
    /// <summary>Inline styling a reader run keeps from the mail's HTML.</summary>
    [Flags]
    public enum ReaderStyle
    {
        None = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strike = 8,
        Highlight = 16
    }
}
