namespace MyPA.Contacts;

/// <summary>The part a person plays on a message or meeting.</summary>
public enum ContactRole
{
    From,
    To,
    Cc,
    Organizer,
    Attendee,
    Self
}
