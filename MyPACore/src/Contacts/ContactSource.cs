namespace MyPA.Contacts;

/// <summary>Where a person in the contact book came from: a saved Outlook contact, or found in mail.</summary>
public enum ContactSource
{
    FoundInMail,
    OutlookContacts
}
