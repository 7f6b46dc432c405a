/*
 * Three card completion states; Complete and Deferred are aliases sharing the values of Done and
 * Waiting.
 */
namespace MyPA.Tasks
{
    public enum CardCompletionStatus
    {
        Done = 0,
        InProgress = 1,
        Waiting = 2,

        Complete = Done,
        Deferred = Waiting,
    }
}
