/*
 * Immutable record of one answer to a work-log prompt, with minutes, optional start and end, text,
 * kind and category, all settled in the constructor so readers never see negative minutes or blank
 * strings.
 */
using System;

namespace MyPA
{
    public sealed class WorkLogPromptResult
    {
        public WorkLogPromptResult(int minutes, DateTime? start = null, DateTime? end = null, string description = null, WorkLogPromptKind kind = WorkLogPromptKind.Work, string category = null)
        {
            // Negative input is clamped, e.g. -5 becomes 0, so IsNone covers it.
            Minutes = Math.Max(0, minutes);
            Start = start;
            End = end;
            // Blank text becomes null; other text is trimmed.
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
            Kind = kind;
            Category = string.IsNullOrWhiteSpace(category) ? null : category.Trim();
        }

        public WorkLogPromptKind Kind { get; }
        public string Category { get; }
        public string Description { get; }
        public int Minutes { get; }
        public DateTime? Start { get; }
        public DateTime? End { get; }
        /// <summary>
        /// Zero minutes, including clamped negatives, marks an empty answer whatever Start, End or
        /// the text hold.
        /// </summary>
        public bool IsNone => Minutes <= 0;
    }
}
