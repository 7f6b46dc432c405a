namespace MyPA
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using MyPA.Contacts;
  using MyPA.Mail;
  using MyPA.Planning;

  /// What a task is linked to: subjects, people, other tasks and appointments.
  public sealed class TaskLinkContext {
    public List<string> Subjects { get; } = new List<string>();
    public bool AboutMeeting { get; set; }
    public HashSet<string> PeopleKeys { get; }
      = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> LinkedTaskKeys { get; }
      = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> LinkedAppointmentKeys { get; }
      = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  }

  /// Fictional data for taking the screenshots: installed over the real caches under a shot flag
  /// until restarted, so no real task, person or work event reaches a screenshot.
  public sealed class OfflineSeed {
    /// <summary>
    /// Keyed case-insensitively, so account keys differing only in case map to one name.
    /// </summary>
    public IDictionary<string, string> AccountNames { get; }
      = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public List<OutlookTask> Tasks { get; } = new List<OutlookTask>();
    public List<OutlookAppointment> Appointments { get; } = new List<OutlookAppointment>();
    public List<OutlookCategoryInfo> Categories { get; } = new List<OutlookCategoryInfo>();
    public List<AddressBookEntry> AddressBook { get; } = new List<AddressBookEntry>();
    public List<SweepSuggestion> Mail { get; } = new List<SweepSuggestion>();
    public List<MailFolderInfo> MailFolders { get; } = new List<MailFolderInfo>();
    public List<MailRow> MailRows { get; } = new List<MailRow>();
    public Dictionary<string, string> MailBodies { get; }
      = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public List<WorkLogEntry> WorkLog { get; } = new List<WorkLogEntry>();
    public List<string> OwnAddresses { get; } = new List<string>();
    /// <summary>
    /// Defaults cover one year either side of the day the seed is created, not of the day it is
    /// used.
    /// </summary>
    public DateTime CoverageFrom { get; set; } = DateTime.Today.AddYears(-1);
    public DateTime CoverageTo { get; set; } = DateTime.Today.AddYears(1);
  }

  /// Another Outlook calendar, read read-only and drawn beside Work as start/end blocks --
  /// never as anyone's tasks, rules, or day. One of these can be shown all-day as about-time: the
  /// personal calendar, where every event is yours; a shared one is mostly other people's meetings,
  /// so it is never that.
  public sealed class PlanAroundCalendar {
    /// Prefix of its pseudo account key, so every by-account lookup -- colours especially, but
    /// anything the Days and Week drawing code does with a key -- treats it like any other
    /// account: one neutral colour, no calendar drawn, nothing saved under Work.
    public const string KeyPrefix = "plan-around:";

    /// The third field: present (shown as busy) or empty, and nothing else.
    const string BusyFlag = "busy";

    public PlanAroundCalendar(string storeId, string folderId, string name, bool showAsBusy = false) {
      // Null ids become empty so ToSetting and Key never concatenate null.
      StoreId = storeId ?? String.Empty;
      FolderId = folderId ?? String.Empty;
      // A blank name falls back to a fixed label; other names are trimmed, so a name never
      // round-trips with surrounding spaces.
      Name = String.IsNullOrWhiteSpace(name) ? "Other calendar" : name.Trim();
      ShowAsBusy = showAsBusy;
    }

    public bool ShowAsBusy { get; }

    public string StoreId { get; }
    public string FolderId { get; }
    public string Name { get; }

    public string Key { get { return KeyFor(FolderId); } }

    /// <summary>
    /// Keys derive from the folder id alone, so two calendars with the same folder id in different
    /// stores share one key.
    /// </summary>
    public static string KeyFor(string folderId) { return KeyPrefix + folderId; }

    public static bool IsKey(string accountKey) {
      // Ordinal and case-sensitive, matching the exact prefix that KeyFor writes.
      return accountKey != null && accountKey.StartsWith(KeyPrefix, StringComparison.Ordinal);
    }

    /// Stored in settings. Nothing reads this except this app and this class.
    public string ToSetting() { return StoreId + "|" + FolderId + "|" + (ShowAsBusy ? BusyFlag : string.Empty) + "|" + Name; }

    /// Parses the current four-field form, "" or "busy" as availability:
    ///   store | folder | show_as | name
    /// and the THREE-FIELD form an earlier build wrote:
    ///   store | folder | name        (no availability at all)
    public static PlanAroundCalendar FromSetting(string value) {
      if (string.IsNullOrWhiteSpace(value)) return null;
      // Up to FOUR segments: a display name can validly *contain* a '|', so an unbounded split
      // would cut the name in half. The first three segments are store, folder and flag.
      var parts = value.Split(new[] { '|' }, 4);
      // Fewer than two segments, or a blank folder, cannot name a calendar; null lets the caller
      // drop the entry.
      if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1])) return null;
      // Four segments: the flag, then the name. An empty flag is valid and means not busy.
      if (parts.Length == 4 && (parts[2].Length == 0 || parts[2] == BusyFlag)) {
        // With four segments and a flag of "" or "busy", the name is the whole fourth segment,
        // pipes included: "s|f|busy|A|B" gives name "A|B", busy.
        return new PlanAroundCalendar(parts[0], parts[1], parts[3], parts[2] == BusyFlag);
      }
      // Otherwise the older form: everything after the folder is the name, not busy.
      var name = parts.Length > 2 ? String.Join("|", parts, 2, parts.Length - 2) : null;
      // With only store and folder, the name is null and the constructor supplies "Other
      // calendar".
      return new PlanAroundCalendar(parts[0], parts[1], name, false);
    }
  }

  public sealed class SweepDestinations {
    public SweepDestinations(string taskFolder, string archiveFolder, string deletedItems) {
      TaskFolder = taskFolder;
      ArchiveFolder = archiveFolder;
      DeletedItems = deletedItems;
    }

    public string TaskFolder { get; }
    public string ArchiveFolder { get; }
    public string DeletedItems { get; }
  }
}
