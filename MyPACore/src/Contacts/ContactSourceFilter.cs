namespace MyPA.Contacts;

/// <summary>Which sources of people a contact list shows.</summary>
public enum ContactSourceFilter
{
    All,
    InContacts,
    FoundInMail
}
