// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the event delegates and
// event interfaces MyPA attaches to.
namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
    public delegate void ItemsEvents_ItemRemoveEventHandler();

    public interface ItemsEvents_Event
    {
        event ItemsEvents_ItemAddEventHandler ItemAdd;
        event ItemsEvents_ItemChangeEventHandler ItemChange;
        event ItemsEvents_ItemRemoveEventHandler ItemRemove;
    }

    public delegate void ItemEvents_10_OpenEventHandler(ref bool Cancel);
    public delegate void ItemEvents_10_UnloadEventHandler();

    /// <summary>
    /// Outlook's ItemEvents_10_Event also has events such as Write, Send and Close; only Open and
    /// Unload are here.
    /// </summary>
    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_OpenEventHandler Open;
        event ItemEvents_10_UnloadEventHandler Unload;
    }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public delegate void ReminderCollectionEvents_ReminderFireEventHandler(Reminder ReminderObject);
    public delegate void ReminderCollectionEvents_BeforeReminderShowEventHandler(ref bool Cancel);

    public interface ReminderCollectionEvents_Event
    {
        event ReminderCollectionEvents_ReminderFireEventHandler ReminderFire;
        event ReminderCollectionEvents_BeforeReminderShowEventHandler BeforeReminderShow;
    }

    /// <summary>
    /// Outlook's interface also has events such as NewMailEx, Startup and Quit; only ItemSend is
    /// here.
    /// </summary>
    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
    }

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public interface InspectorsEvents_Event
    {
        event InspectorsEvents_NewInspectorEventHandler NewInspector;
    }

    public delegate void SyncObjectEvents_SyncStartEventHandler();
    public delegate void SyncObjectEvents_SyncEndEventHandler();

    public interface SyncObjectEvents_Event
    {
        event SyncObjectEvents_SyncStartEventHandler SyncStart;
        event SyncObjectEvents_SyncEndEventHandler SyncEnd;
    }

    public delegate void InspectorEvents_10_CloseEventHandler();

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_CloseEventHandler Close;
    }
}
