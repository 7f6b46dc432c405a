namespace MyPA.Contacts;

/// <summary>How the contact book is sorted.</summary>
public enum ContactOrder
{
    Recent,
    Alphabetical
}
