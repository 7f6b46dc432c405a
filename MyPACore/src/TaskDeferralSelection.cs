/*
 * Pairs an item's EntryId and StoreId with the deferral target chosen for it.
 */
namespace MyPA
{
    public class TaskDeferralSelection
    {
        public string EntryId { get; set; }
        public string StoreId { get; set; }
        public TaskDeferralTarget Target { get; set; }
    }
}
