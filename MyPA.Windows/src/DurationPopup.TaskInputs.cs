using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using MyPA.Planning;
using MyPA.Tasks;

namespace MyPA
{
  /// <summary>The task's time facts, for the duration popup.</summary>
  public sealed class TaskTimeFacts
  {
    /// <summary>The booked minutes, by day.</summary>
    public IReadOnlyList<BookedDay> Booked { get; set; } = Array.Empty<BookedDay>();
    /// <summary>
    /// This is summed on every read, so it follows Booked. An empty list gives 0.
    /// </summary>
    public int BookedMinutes => Booked.Sum( b => b.Minutes );
    public int EstimateMinutes { get; set; }
    public int RecordedMinutes { get; set; }
    /// <summary>
    /// This 480 is kept when there is no task to read hours for.
    /// </summary>
    public int DayMinutes { get; set; } = 480;
  }

  /// <summary>
  /// Each reader here logs and returns an empty result instead of throwing, so the popup still
  /// opens when settings or the plan can't be read.
  /// </summary>
  public static class DurationSource
  {
    /// <summary>
    /// The working hours for the given task sets: the primary hours where set
    /// 2 is among them, and the secondary hours where any other set is.
    /// </summary>
    public static List<float[,]> HoursFor (IEnumerable<int>? taskSetIds)
    {
      var result = new List<float[,]>();
      try
      {
        var settings = MyPACore.Properties.Settings.Default;
        // A null list counts as empty and yields no hours. For example, sets {2, 5} give the
        // primary hours then the secondary hours, two arrays.
        var sets = (taskSetIds ?? Enumerable.Empty<int>()).Distinct().ToList();
        if (sets.Contains(2)) result.Add(settings.PrimaryWorkHoursArray);
        if (sets.Any(set => set != 2)) result.Add(settings.SecondaryWorkHoursArray);
      }
      catch (Exception ex)
      {
        Logger.LogError("Could not read the working hours for a duration popup.", ex);
      }
      return result;
    }

    /// <summary>
    /// The working hours of the account, or none where the account has none.
    /// </summary>
    public static List<float[,]> HoursForAccount (string? accountEntryId)
    {
      var result = new List<float[,]>();
      try
      {
        var hours = TimesheetWorkingHours.ArrayFor( MyPACore.Properties.Settings.Default, accountEntryId );
        if (hours != null) result.Add(hours);
      }
      catch (Exception ex)
      {
        Logger.LogError("Could not read the working hours for a duration popup.", ex);
      }
      return result;
    }

    /// <summary>The task's facts, shaped for the duration popup's strip.</summary>
    public static TaskTimeFacts For (OutlookTask? task, DateTime now, bool sittingEnds = false)
    {
      var facts = new TaskTimeFacts();
      if (task == null) return facts;
      // Negative estimates and records are clamped to zero, so later sums never start below zero.
      facts.EstimateMinutes = Math.Max(0, task.EstimatedMinutes);
      facts.RecordedMinutes = Math.Max(0, task.RecordedMinutes);
      // This sits outside the try because HoursFor catches its own failures.
      facts.DayMinutes = WorkingDay.AverageMinutes( HoursFor( new[]{ task.TaskSetId } ) );
      try
      {
        // If this read fails, Booked stays the empty default.
        facts.Booked = TaskTime.BookedByDay( Planner.Singleton?.CurrentPlan, task.Id, now, sittingEnds );
      }
      catch (Exception ex)
      {
        Logger.LogError("Could not read a task's booked time for a duration popup.", ex);
      }
      return facts;
    }

    /// <summary>
    /// The pick-up menu's choices, dated from the working hours — a
    /// tomorrow that does not work gives the first day within two weeks that
    /// does, and the week's end is its last working day.
    /// </summary>
    public static IReadOnlyList<(ContinuationPreference Choice, string Label)> PickUpChoices (OutlookTask? task, DateTime now, bool canContinueLaterToday)
    {
      // No task counts as set 2, so it takes the primary hours.
      var hours = HoursFor( new[]{ task?.TaskSetId ?? 2 } );
      // With no working hours at all, Monday to Friday count as working days.
      bool works (DateTime date) =>
        hours.Count > 0 ? hours.Any( i => TimesheetWorkingHours.IsWorkingDay( i, date ) )
          : (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday);
      var today = now.Date;
      var tomorrow = today.AddDays( 1 );
      // The search stops after 14 steps. If no day in that span works, the date the search ended
      // on is used anyway.
      for (var guard = 0; guard < 14 && !works( tomorrow ); tomorrow = tomorrow.AddDays( 1 ), guard++) { }
      // The calendar week that contains today, Monday first.
      DayOfWeek? lastWorkOfWeek = null;
      // This steps back to Monday. For example, Sunday (0) gives (0+6)%7 = 6 days back, and
      // Wednesday (3) gives 2.
      var monday = today.AddDays( -(((int) today.DayOfWeek + 6) % 7) );
      // Scanning from Sunday backwards means the first working day found is the week's last.
      for (var offset = 6; offset >= 0; offset--)
        if (works( monday.AddDays( offset ) ))
        {
          lastWorkOfWeek = monday.AddDays( offset ).DayOfWeek;
          break;
        }
      // Friday stands in when no day of this week works.
      return PickUpOptions.Choices( today, tomorrow, lastWorkOfWeek ?? DayOfWeek.Friday, canContinueLaterToday );
    }

    /// <summary>
    /// The free time by day up to the last day, or on the first five days
    /// found in the next two weeks where no last day is given — leaving the
    /// excluded task's own blocks out.
    /// </summary>
    public static IReadOnlyList<FreeDay> FreeDays (DateTime now, DateTime? lastDay, List<float[,]> hours, string? excludeTaskId = null)
    {
      try
      {
        var planner = Planner.Singleton;
        IReadOnlyList<OutlookAppointment> appointments = planner?.Store?.Snapshot()?.Appointments ?? Array.Empty<OutlookAppointment>();
        IReadOnlyList<PlanBlock> blocks = planner?.CurrentPlan?.Blocks ?? Array.Empty<PlanBlock>();
        if (lastDay.HasValue)
          return TaskTime.FreeByDay( now, lastDay.Value, hours, appointments, blocks, excludeTaskId );
        // This looks over a 14-day window and keeps only its first five days.
        return TaskTime.FreeByDay( now, now.Date.AddDays( 14 ), hours, appointments, blocks, excludeTaskId ).Take( 5 ).ToList();
      }
      catch (Exception ex)
      {
        Logger.LogError("Could not work out free time for a duration popup.", ex);
        // An empty list on failure draws an empty bar.
        return Array.Empty<FreeDay>();
      }
    }
  }
}
