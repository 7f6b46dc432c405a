/*
 * Wraps a message attachment for display, exposing its name, size text and an "Open" tooltip.
 */
using MyPA.Mail.Reader;

namespace MyPA.Mail;

internal sealed class AttachmentChip(MessageAttachment attachment)
{
    public MessageAttachment Attachment { get; } = attachment;

    public string Name => Attachment.Name;

    public string SizeText => Attachment.SizeText;

    /// <summary>
    /// Leaves out the parenthesized size when SizeText is null or empty.
    /// </summary>
    public string ToolTip =>
        string.IsNullOrEmpty(SizeText)
            ? $"Open {Name}"
            : $"Open {Name} ({SizeText})";
}
