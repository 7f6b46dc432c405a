namespace MyPA.Mail.Reader
{
    /// <summary>How someone has answered a meeting; Organiser when it is their own meeting.</summary>
    public enum MeetingAnswer
    {
        None,
        Accepted,
        Tentative,
        Declined,
        Organiser
    }
}
