/*
 * Actions a task card's menu can request, passed to ITaskMenuHost.ExecuteTaskMenuAction.
 */
namespace MyPA.Tasks
{
    public enum TaskMenuAction
    {
        Open,
        SetStatus,
        TargetDate,
        TimeNeeded,
        ShowInBoard,
        Reply,
        ReplyAll,
        Forward,
        FindRelatedEmails,
        StartTimer,
        AssociatedContacts,
        Edit,
    }
}
