/*
 * Size or state variants for mail folder buttons.
 */
namespace MyPA.Mail.View
{
    internal enum MailFolderButtonSize
    {
        Major,
        Minor,
        Pinned,
        Opened,
    }
}
