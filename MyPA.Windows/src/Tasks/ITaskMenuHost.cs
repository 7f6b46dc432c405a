/*
 * Receives a task card's menu choice, with its parameter and the card's data context.
 */
namespace MyPA.Tasks
{
    public interface ITaskMenuHost
    {
        void ExecuteTaskMenuAction(TaskMenuAction action, object parameter, object cardDataContext);
    }
}
