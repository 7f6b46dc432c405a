using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MyPA.Contacts;

/// <summary>
/// Attendance is a fact about *this* event instance, but the Outlook chrome that designates an
/// appointment as a meeting rides on its <c>GlobalAppointmentID</c> — and Exchange mints one
/// identifier for a recurring series and every occurrence within it. <c>AppointmentItem.IsMeeting</c>,
/// the organizer's name and the addressed list all resolve against the bookmark, so opening one
/// occurrence routinely answers for the whole series. The package carries a bookmark-wide answer
/// only when it also carries the facts for *that bookmark* — every classification property shipped
/// in one bundle, and a fingerprint of the inputs that produced it. A name or a classification call
/// that changes is a call that has to be re-derived from this event's own envelope; `LastModified`
/// does not move on a typo fix, and would let the old answer through.
/// </summary>
public static class AttendeeCarryForward
{
    /// <summary>
    /// Builds one fingerprint over several keyword lists. Each list is bracketed, so ["a","b"] and
    /// ["ab"] give different material, and a null list or value contributes only its brackets. The
    /// result is a 64-bit FNV-1a hash of that material as 16 lowercase hex digits.
    /// </summary>
    public static string Stamp(params IEnumerable<string>[] keywordLists)
    {
        var material = new StringBuilder();
        foreach (var list in keywordLists ?? Array.Empty<IEnumerable<string>>())
        {
            material.Append('[');
            foreach (var value in list ?? Enumerable.Empty<string>()) material.Append(value).Append('|');
            material.Append(']');
        }
        unchecked
        {
            // FNV-1a offset basis and prime. Overflow has to wrap, which is why this block is
            // unchecked; it also keeps the stamp the same across runs, unlike string.GetHashCode.
            var hash = 14695981039346656037UL;
            foreach (var c in material.ToString()) { hash ^= c; hash *= 1099511628211UL; }
            return hash.ToString("x16");
        }
    }

    /// <summary>
    /// A previous answer carries only when its stamp matches exactly and its LastModified equals a
    /// non-default lastModified. A missing stamp or a default time never carries.
    /// </summary>
    public static bool CanCarry(OutlookAppointment previous, DateTime lastModified, string stamp) =>
        previous?.ClassificationStamp != null
        && string.Equals(previous.ClassificationStamp, stamp, StringComparison.Ordinal)
        && lastModified != default
        && previous.LastModified == lastModified;

    public static void Carry(OutlookAppointment previous, OutlookAppointment target)
    {
        // Every classification property is copied as one bundle, so the target never mixes carried
        // and re-derived facts.
        target.IsMeeting = previous.IsMeeting;
        target.ExternalMeeting = previous.ExternalMeeting;
        target.InPersonMeeting = previous.InPersonMeeting;
        target.OfficeMeeting = previous.OfficeMeeting;
        // A null attendee list becomes empty, so readers never see null.
        target.Attendees = previous.Attendees ?? Array.Empty<ContactRef>();
        target.MeetingStatus = previous.MeetingStatus;
    }

    /// <summary>The projection's own attendee lines: the organizer first, then required and optional
    /// attendees, each person once, keyed by their address or else their normalised name.</summary>
    public static IReadOnlyList<ContactRef> FromAttendeeLines(string organizer, string required, string optional)
    {
        // At most 50 people are kept; people past the cap are dropped silently.
        const int cap = 50;
        var people = new List<ContactRef>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(ContactRef person)
        {
            if (person == null || people.Count >= cap) return;
            // A person with no key and no usable name has a null key and is skipped. Keys compare
            // case-insensitively, so the same address in two casings counts once.
            var key = person.Key ?? ContactBook.NormalizeName(person.DisplayName);
            if (key != null && seen.Add(key)) people.Add(person);
        }
        // The organizer goes first so that a duplicate in the required or optional lines is the
        // one dropped.
        Add(ContactRef.Create(null, organizer, ContactRole.Organizer));
        foreach (var person in ContactRef.FromDisplayList(required, ContactRole.Attendee)) Add(person);
        foreach (var person in ContactRef.FromDisplayList(optional, ContactRole.Attendee)) Add(person);
        return people;
    }
}
