/*
 * Account, calendar and mail-folder lookups for the UI; calendars and folders are fetched per
 * account, except through GetAllCalendars.
 */
namespace PlannerAddIn.UI
{
    public interface IOutlookFacade
    {
        AccountItem[] GetAccounts();

        CalendarItem[] GetCalendars(AccountItem account);

        MailFolderItem[] GetMailFolders(AccountItem account);

        MailFolderItem[] GetTopLevelMailFolders(AccountItem account);

        void TestAccount(AccountItem account);

        CalendarItem[] GetAllCalendars();
    }
}
