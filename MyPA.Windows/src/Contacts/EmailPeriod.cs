/*
 * Email date ranges, from AnyTime through PastYear, plus Between.
 */
namespace MyPA.Contacts
{
    internal enum EmailPeriod
    {
        AnyTime,
        Today,
        PastWeek,
        PastMonth,
        PastThreeMonths,
        PastYear,
        Between,
    }
}
