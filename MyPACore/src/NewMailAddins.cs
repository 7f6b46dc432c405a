using System;
using System.Collections.Generic;

namespace MyPA
{
    /// <summary>What an add-in needs to say about a message beyond its body: the detail
    /// an older interface could only guess from the text.</summary>
    public sealed class NewMailExtras
    {
        /// <summary>
        /// Collections start empty rather than null, so IsEmpty can count them without a null check
        /// unless a caller assigns null.
        /// </summary>
        public IReadOnlyList<string> Cc { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> Bcc { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> Files { get; set; } = Array.Empty<string>();
        public DateTime? SendAt { get; set; }

        public bool IsEmpty => Cc.Count == 0 && Bcc.Count == 0 && Files.Count == 0 && !SendAt.HasValue;
    }

    /// <summary>Everything a task needs, as a caller shaped the day: the title, when it
    /// is aimed at, how long it takes, and its status and dates.</summary>
    public sealed class MailTaskRequest
    {
        public string Title { get; set; }
        /// <summary>
        /// Defaults describe a half-hour task aimed at tomorrow when a caller sets nothing else.
        /// </summary>
        public SweepScheduleTarget Target { get; set; } = SweepScheduleTarget.Tomorrow;
        public TimeSpan? ByTime { get; set; }
        public int Minutes { get; set; } = 30;
        public int Status { get; set; }
        public DateTime? Due { get; set; }
        public DateTime? Start { get; set; }
    }
}
