using System;
using System.Globalization;

namespace MyPA.Tasks;

/// <summary>
/// Rendering a time of day or a planning window for people.
///
/// Built on the current culture, so a user who writes <c>18:00</c> sees
/// <c>18:00</c> and one who writes <c>6:00 PM</c> sees <c>6:00 PM</c>.
/// </summary>
public static class TimeFormat
{
    /// <summary>A time of day as the current culture writes it: "13:00" or "1:00 PM".</summary>
    public static string Short(DateTime value)
        => value.ToString("t", CultureInfo.CurrentCulture);

    /// <summary>
    /// The time is placed on today's date only so it can be formatted; the date itself never shows.
    /// </summary>
    public static string Short(TimeSpan timeOfDay)
        => Short(DateTime.Today.Add(timeOfDay));

    /// <summary>
    /// A combo's items: a blank first, then the given hours of the day, each
    /// written in the current culture.
    /// </summary>
    public static string[] Presets(params double[] hours)
    {
        var presets = new string[hours.Length + 1];
        // The blank first item lets the combo show no time chosen.
        presets[0] = string.Empty;
        for (var index = 0; index < hours.Length; index++)
            presets[index + 1] = Short(TimeSpan.FromHours(hours[index]));
        return presets;
    }

    /// <summary>
    /// A start and end time for display, joined by the separator.
    /// </summary>
    public static string Range(DateTime start, DateTime end, string separator = " - ")
        => Short(start) + separator + Short(end);

    public static string Range(TimeSpan start, TimeSpan end, string separator = " - ")
        => Short(start) + separator + Short(end);
}

/// <summary>
/// One entry in a date picker's preset list: a label and the date it stands
/// for, without its time of day.
/// </summary>
public sealed class DatePick
{
    public DatePick(string label, DateTime date)
    {
        Label = label;
        // The time of day is dropped so equal days compare equal.
        Date = date.Date;
    }

    public string Label { get; }
    public DateTime Date { get; }
}
