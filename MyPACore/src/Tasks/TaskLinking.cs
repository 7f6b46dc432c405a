using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Contacts;

namespace MyPA.Tasks;

/// <summary>One task offered for linking, with the reason it ranks where it does.</summary>
public sealed class TaskLinkCandidate
{
    public TaskLinkCandidate(OutlookTask task, double score, bool isThreadMatch)
    {
        Task = task;
        Score = score;
        IsThreadMatch = isThreadMatch;
    }

    public OutlookTask Task { get; }
    public double Score { get; }

    /// <summary>True when the task is linked to this same email thread.</summary>
    public bool IsThreadMatch { get; }

    /// <summary>True when the task is an email task.</summary>
    public bool NeedsPromotion => Planner.IsEmailTask(Task);
}

/// <summary>
/// Ranks tasks against the email they are about to be linked to, so the user
/// picks from a handful rather than scrolling the whole backlog.
///
/// Signals: a stored link to the same thread, the recorded people, title
/// overlap, and recency as a small tiebreak.
/// </summary>
public static class TaskLinkRanking
{
    /// <summary>A task already linked to this thread is almost certainly the one.</summary>
    private const double ThreadMatch = 1000d;

    /// <summary>
    /// A person the recorder picked on the task. Enough that a task about the
    /// same person outranks one sharing only a common word.
    /// </summary>
    private const double PerSharedPerson = 20d;

    /// <summary>Per word shared with the subject or body.</summary>
    private const double PerSharedWord = 6d;

    /// <summary>Worth at most this much, decaying, and never enough to beat a person.</summary>
    private const double RecencyMax = 10d;

    /// <summary>The task status value of a completed task.</summary>
    private const int CompletedStatus = 2;

    public static IReadOnlyList<TaskLinkCandidate> Rank(
        IEnumerable<OutlookTask> tasks,
        TaskLinkContext context,
        string accountEntryId,
        IEnumerable<string> excludeIds,
        DateTime now)
    {
        // Excluded ids match without regard to case, the same way accountEntryId is compared.
        var excluded = new HashSet<string>(excludeIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var words = Words(context?.Subjects ?? Enumerable.Empty<string>());
        var people = context?.PeopleKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var linkedTasks = context?.LinkedTaskKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var candidates = new List<TaskLinkCandidate>();
        foreach (var task in tasks ?? Enumerable.Empty<OutlookTask>())
        {
            if (!IsOffered(task, accountEntryId, excluded))
                continue;

            // A task with no key can never be a thread match, even if the linked set holds an
            // empty entry.
            var isThreadMatch = !string.IsNullOrEmpty(task.TaskKey) && linkedTasks.Contains(task.TaskKey);
            var score = isThreadMatch ? ThreadMatch : 0d;

            // People carry far more weight than words. A task about a person
            // who is on this thread is almost certainly the one being continued.
            score += PerSharedPerson * PeopleOf(task).Count(people.Contains);
            // Only title words of four or more characters count, each distinct word once, so
            // repeating a word in the title adds nothing.
            score += PerSharedWord * Words(new[] { task.Title }).Count(words.Contains);

            // The later of the modified and created stamps is used; DateTime.MinValue means
            // neither is set, and then no recency is added.
            var modified = task.LastModified > task.CreatedDate ? task.LastModified : task.CreatedDate;
            if (modified > DateTime.MinValue)
            {
                // A stamp in the future counts as zero days old, giving the full 10.
                var days = Math.Max(0d, (now - modified).TotalDays);
                // Halves every week: 0 days gives 10, 7 days gives 5, 21 days gives 2.5. The most
                // it can add is 10, below one shared person at 20.
                score += RecencyMax / (1d + days / 7d);
            }

            candidates.Add(new TaskLinkCandidate(task, score, isThreadMatch));
        }

        return candidates
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Task.Title ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static bool IsOffered(OutlookTask task, string accountEntryId, HashSet<string> excluded)
    {
        if (task == null || string.IsNullOrEmpty(task.Id))
            return false;
        if (excluded.Contains(task.Id))
            return false;
        // A completed task is not open again because a later email concerns it.
        if (task.Status == CompletedStatus)
            return false;
        // Only loose tasks and email tasks are offered.
        if (task.Type != OutlookTaskType.Loose && !Planner.IsEmailTask(task))
            return false;
        // An empty account id offers tasks from every account.
        return string.IsNullOrEmpty(accountEntryId)
               || string.Equals(task.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A task's people, wherever they were recorded.</summary>
    private static IEnumerable<string> PeopleOf(OutlookTask task)
    {
        var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in task.DeclaredContacts ?? Array.Empty<string>())
            if (!string.IsNullOrEmpty(key))
                distinct.Add(key);
        foreach (var person in task.Participants ?? Array.Empty<ContactRef>())
            if (!string.IsNullOrEmpty(person?.Key))
                distinct.Add(person.Key);
        // Keys recorded both as declared contacts and as participants count once.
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
