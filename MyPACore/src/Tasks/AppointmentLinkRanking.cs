using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Contacts;

namespace MyPA.Tasks;

/// <summary>One appointment offered for linking, with why it ranks where it does.</summary>
public sealed class AppointmentLinkCandidate
{
    public AppointmentLinkCandidate(OutlookAppointment appointment, double score, bool isThreadMatch)
    {
        Appointment = appointment;
        Score = score;
        IsThreadMatch = isThreadMatch;
    }

    public OutlookAppointment Appointment { get; }
    public double Score { get; }

    /// <summary>True when the appointment is linked to this same email thread.</summary>
    public bool IsThreadMatch { get; }
}

/// <summary>
/// Ranks the appointments near a date against the email they are about to be
/// sent on, so the user picks from a handful rather than scrolling the whole
/// agenda.
///
/// Same shape as task linking: a stored link to the same thread outranks
/// everything, recorded people come next, title overlap after that, and time
/// nearness is the tiebreak - the meeting being discussed is almost always the
/// nearest one sharing its people.
/// </summary>
public static class AppointmentLinkRanking
{
    /// <summary>How far back an appointment can be and still be offered.</summary>
    public static readonly TimeSpan LookBack = TimeSpan.FromDays(7);

    /// <summary>How far ahead an appointment can be and still be offered.</summary>
    public static readonly TimeSpan LookAhead = TimeSpan.FromDays(42);

    /// <summary>An appointment already linked to this thread is almost certainly the one.</summary>
    private const double ThreadMatch = 1000d;

    /// <summary>A person the recorder picked on the appointment.</summary>
    private const double PerSharedPerson = 20d;

    /// <summary>Per word shared with the subject or body.</summary>
    private const double PerSharedWord = 6d;

    /// <summary>Worth at most this much, decaying, and never enough to beat a person.</summary>
    private const double NearnessMax = 10d;

    public static IReadOnlyList<AppointmentLinkCandidate> Rank(
        IEnumerable<OutlookAppointment> appointments,
        TaskLinkContext context,
        string accountEntryId,
        DateTime now)
    {
        var words = Words(context?.Subjects ?? Enumerable.Empty<string>());
        var people = context?.PeopleKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var linkedItems = context?.LinkedAppointmentKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var candidates = new List<AppointmentLinkCandidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var appointment in appointments ?? Enumerable.Empty<OutlookAppointment>())
        {
            if (!IsOffered(appointment, accountEntryId, now))
                continue;
            // An appointment whose StoreKey was already seen is skipped, so the same item reached
            // twice is offered only once.
            if (!seen.Add(appointment.StoreKey))
                continue;

            var isThreadMatch = linkedItems.Contains(appointment.StoreKey);
            var score = isThreadMatch ? ThreadMatch : 0d;

            score += PerSharedPerson * PeopleOf(appointment).Count(people.Contains);
            score += PerSharedWord * Words(new[] { appointment.Title }).Count(words.Contains);

            // Nearer in time ranks higher, gently: the one coming up soon, or
            // the one that just happened, is the usual referent.
            var distanceDays = Math.Abs((appointment.StartTime - now).TotalDays);
            // Decays three times faster than task recency: 0 days gives 10, 3 days gives 5, 9 days
            // gives 2.5. Past and future count alike.
            score += NearnessMax / (1d + distanceDays / 3d);

            candidates.Add(new AppointmentLinkCandidate(appointment, score, isThreadMatch));
        }

        return candidates.OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Appointment.StartTime)
            .ToList();
    }

    private static bool IsOffered(OutlookAppointment appointment, string accountEntryId, DateTime now)
    {
        if (appointment == null || string.IsNullOrEmpty(appointment.Id))
            return false;
        // A generated plan block is the planner's own object, not something a
        // person would link an email to.
        if (appointment.Generated || appointment.IsWorkLocation)
            return false;
        // Only starts from 7 days back to 42 days ahead are offered, measured from now including
        // the time of day.
        if (appointment.StartTime < now - LookBack || appointment.StartTime > now + LookAhead)
            return false;
        // Unlike tasks, an appointment with no account id is offered for any account.
        return string.IsNullOrEmpty(accountEntryId)
               || string.IsNullOrEmpty(appointment.AccountEntryId)
               || string.Equals(appointment.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> PeopleOf(OutlookAppointment appointment)
    {
        var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var attendee in appointment.Attendees ?? Array.Empty<ContactRef>())
            if (!string.IsNullOrEmpty(attendee?.Key))
                distinct.Add(attendee.Key);
        // Only attendees count here; appointments have no separate declared contacts.
        return distinct;
    }

    private static HashSet<string> Words(IEnumerable<string> texts)
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var text in texts)
            foreach (var raw in Planning.ConversationText.NormalizeSubject(text)
                         .Split(new[] { ' ', '-', ':', ',', '.', '/', '(', ')', '[', ']', '"', '\'', '&' }, StringSplitOptions.RemoveEmptyEntries))
                if (raw.Length >= 4)
                    words.Add(raw);
        return words;
    }
}
