namespace MyPA
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;

  /// One block of proposed or committed time: part of a task, sized to the slot it fits.
  public sealed class ScheduledBlock {
    public OutlookTask Task;
    public DateTime Date;
    public int StartIndex;
    public TimeSpan Start;
    public int Minutes;
    public override string ToString() {
      // Invariant culture keeps the text independent of the user's locale; a null task prints an
      // empty title.
      return string.Format(CultureInfo.InvariantCulture, "{0:ddd dd MMM} {1:hh\\:mm} {2}m {3}",
                           Date, Start, Minutes, Task?.Title);
    }
  }

  /// What the committed plan looked like, to compare against later.
  public sealed class PlanSnapshot {
    readonly Dictionary<string, HashSet<DateTime>> _daysByTask =
      new Dictionary<string, HashSet<DateTime>>(StringComparer.OrdinalIgnoreCase);

    public static PlanSnapshot Of(IEnumerable<TaskDay> days, IEnumerable<OutlookTask> tasks) {
      var snapshot = new PlanSnapshot();
      foreach (var block in ScheduleQuality.EnumerateBlocks(days, tasks)) {
        // Blocks without a task id cannot be matched later, so they are left out of the snapshot.
        if (string.IsNullOrEmpty(block.Task?.Id)) continue;
        HashSet<DateTime> dates;
        if (!snapshot._daysByTask.TryGetValue(block.Task.Id, out dates))
          snapshot._daysByTask[block.Task.Id] = dates = new HashSet<DateTime>();
        // Only dates are kept; several blocks of one task on the same day count as one.
        dates.Add(block.Date);
      }
      return snapshot;
    }

    /// Whether the plan placed the task on this day.
    public bool Held(OutlookTask task, DateTime date) {
      HashSet<DateTime> dates;
      // The query date is truncated to midnight, while stored dates are added as given, so a
      // stored date with a time part never matches.
      return task != null && !string.IsNullOrEmpty(task.Id)
          && _daysByTask.TryGetValue(task.Id, out dates) && dates.Contains(date.Date);
    }

    /// Whether the plan placed the task on any day.
    public bool Knew(OutlookTask task) {
      // A task with no blocks in the snapshot is unknown, not merely unplaced.
      return task != null && !string.IsNullOrEmpty(task.Id) && _daysByTask.ContainsKey(task.Id);
    }
  }
}
