// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): folders, items collections, tables,
// categories and item properties, with only the members MyPA calls. No behaviour.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    public interface MAPIFolder
    {
        OlItemType DefaultItemType { get; }
        string EntryID { get; }
        string FolderPath { get; }
        Folders Folders { get; }
        Items Items { get; }
        string Name { get; }
        PropertyAccessor PropertyAccessor { get; }
        Store Store { get; }
        string StoreID { get; }
        Explorer GetExplorer(object DisplayMode = null);
        Table GetTable(object Filter = null, object TableContents = null);
    }

    /// <summary>
    /// Outlook's Folder also takes MAPIFolderEvents_12_Event, with events such as BeforeItemMove;
    /// this stub's Folder adds nothing to MAPIFolder.
    /// </summary>
    public interface Folder : MAPIFolder { }

    public interface Folders : IEnumerable
    {
        int Count { get; }
        MAPIFolder this[object Index] { get; }
        MAPIFolder Add(string Name, object Type = null);
    }

    public interface Items : IEnumerable, ItemsEvents_Event
    {
        int Count { get; }
        bool IncludeRecurrences { get; set; }
        object this[object Index] { get; }
        object Add(object Type = null);
        object Find(string Filter);
        Items Restrict(string Filter);
        void Sort(string Property, object Descending = null);
    }

    public interface _Table
    {
        Columns Columns { get; }
        bool EndOfTable { get; }
        object GetArray(int MaxRows);
        Row GetNextRow();
        void Sort(string SortProperty, object Descending = null);
    }

    public interface Table : _Table { }

    public interface Row
    {
        object this[object Index] { get; }
    }

    public interface Columns
    {
        Column Add(string Name);
        void RemoveAll();
    }

    public interface Column { }

    /// <summary>
    /// Outlook's Categories also has Add and Remove; this stub only reads by Count and index.
    /// </summary>
    public interface Categories
    {
        int Count { get; }
        Category this[object Index] { get; }
    }

    public interface Category
    {
        OlCategoryColor Color { get; }
        string Name { get; }
    }

    public interface PropertyAccessor
    {
        string BinaryToString(object Value);
        void DeleteProperty(string SchemaName);
        object GetProperties(object SchemaNames);
        object GetProperty(string SchemaName);
        object SetProperties(object SchemaNames, object Values);
        void SetProperty(string SchemaName, object Value);
    }

    public interface UserProperties
    {
        UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null);
        UserProperty Find(string Name, object Custom = null);
    }

    public interface UserProperty
    {
        object Value { get; set; }
    }
}
