/*
 * Which messages a mail view shows: all, unread, with attachments, or tasks and links.
 */
namespace MyPA.Mail.View
{
    internal enum MailShowFilter
    {
        All,
        Unread,
        Attachments,
        TasksAndLinks,
    }
}
