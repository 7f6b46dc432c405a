// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the application, its session,
// windows, accounts, stores and address book, with only the members MyPA calls. No behaviour.
using System;
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _Application
    {
        NameSpace Session { get; }
        Reminders Reminders { get; }
        string Version { get; }
        Inspectors Inspectors { get; }
        TimeZones TimeZones { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        object ActiveWindow();
        object CreateItem(OlItemType ItemType);
        NameSpace GetNamespace(string Type);
    }

    public interface Application : _Application, ApplicationEvents_11_Event { }

    public interface _NameSpace
    {
        Accounts Accounts { get; }
        AddressLists AddressLists { get; }
        Recipient CurrentUser { get; }
        Store DefaultStore { get; }
        bool Offline { get; }
        Stores Stores { get; }
        SyncObjects SyncObjects { get; }
        bool CompareEntryIDs(string FirstEntryID, string SecondEntryID);
        Recipient CreateRecipient(string RecipientName);
        /// <summary>
        /// When the store argument is left out here, null is passed; against the interop assembly,
        /// whose parameter is optional without a default, the compiler passes Type.Missing instead,
        /// and the same holds for GetItemFromID below.
        /// </summary>
        MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null);
        object GetItemFromID(string EntryIDItem, object EntryIDStore = null);
        Store GetStoreFromID(string ID);
    }

    public interface NameSpace : _NameSpace { }

    /// <summary>
    /// Carries none of the explorer's events, unlike the interop Explorer, which also inherits
    /// ExplorerEvents_10_Event; code that hooks something like SelectionChange will not compile
    /// against this stub.
    /// </summary>
    public interface Explorer
    {
        object ActiveInlineResponse { get; }
        MAPIFolder CurrentFolder { get; set; }
        object CurrentView { get; }
        NavigationPane NavigationPane { get; }
        Selection Selection { get; }
        void Activate();
        void Display();
        void Search(string Query, OlSearchScope SearchScope);
    }

    /// <summary>
    /// Has no events, unlike the interop Inspector, which also inherits InspectorEvents_10_Event,
    /// so there is no clash here between the Close method and a Close event.
    /// </summary>
    public interface Inspector
    {
        object CurrentItem { get; }
        OlWindowState WindowState { get; set; }
        object WordEditor { get; }
        void Activate();
        void Close(OlInspectorClose SaveMode);
        void Display(object Modal = null);
    }

    public interface Inspectors : InspectorsEvents_Event
    {
        int Count { get; }
        Inspector this[object Index] { get; }
    }

    public interface Selection : IEnumerable
    {
        int Count { get; }
        object this[object Index] { get; }
    }

    public interface View
    {
        OlViewType ViewType { get; }
    }

    public interface CalendarView : View
    {
        OlCalendarViewMode CalendarViewMode { get; set; }
        DateTime SelectedStartTime { get; }
        DateTime SelectedEndTime { get; }
        void Apply();
        void GoToDate(DateTime Date);
    }

    public interface NavigationPane
    {
        NavigationModule CurrentModule { get; set; }
        NavigationModules Modules { get; }
    }

    public interface NavigationModules
    {
        NavigationModule GetNavigationModule(OlNavigationModuleType ModuleType);
    }

    public interface NavigationModule { }

    public interface Accounts : IEnumerable
    {
        int Count { get; }
        Account this[object Index] { get; }
    }

    public interface Account
    {
        Store DeliveryStore { get; }
        string DisplayName { get; }
        OlExchangeConnectionMode ExchangeConnectionMode { get; }
        string SmtpAddress { get; }
    }

    public interface Stores : IEnumerable
    {
        int Count { get; }
        Store this[object Index] { get; }
    }

    public interface _Store
    {
        Categories Categories { get; }
        string DisplayName { get; }
        OlExchangeStoreType ExchangeStoreType { get; }
        bool IsCachedExchange { get; }
        PropertyAccessor PropertyAccessor { get; }
        NameSpace Session { get; }
        string StoreID { get; }
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        MAPIFolder GetFolderFromID(string EntryID);
        MAPIFolder GetRootFolder();
    }

    public interface Store : _Store { }

    public interface AddressLists
    {
        int Count { get; }
        AddressList this[object Index] { get; }
    }

    public interface AddressList
    {
        AddressEntries AddressEntries { get; }
        OlAddressListType AddressListType { get; }
        string Name { get; }
    }

    public interface AddressEntries
    {
        int Count { get; }
        AddressEntry this[object Index] { get; }
    }

    public interface AddressEntry
    {
        string Address { get; }
        string Name { get; }
        string Type { get; }
        ExchangeUser GetExchangeUser();
    }

    public interface ExchangeUser
    {
        string Alias { get; }
        string Name { get; }
        string PrimarySmtpAddress { get; }
    }

    public interface Reminders : ReminderCollectionEvents_Event
    {
        int Count { get; }
        Reminder this[object Index] { get; }
    }

    public interface Reminder
    {
        string Caption { get; }
        bool IsVisible { get; }
        object Item { get; }
        DateTime OriginalReminderDate { get; }
        void Dismiss();
    }

    public interface TimeZones
    {
        TimeZone this[object Index] { get; }
    }

    public interface TimeZone
    {
        string ID { get; }
    }

    public interface SyncObjects
    {
        int Count { get; }
        SyncObject this[object Index] { get; }
    }

    public interface SyncObject : SyncObjectEvents_Event { }
}
