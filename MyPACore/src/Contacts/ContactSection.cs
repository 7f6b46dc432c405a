namespace MyPA.Contacts;

/// <summary>The two groups of the contact book: people heard from lately, and everyone else.</summary>
public enum ContactSection
{
    Active,
    Everyone
}
