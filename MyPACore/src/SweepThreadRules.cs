using System.Collections.Generic;
using System.Linq;

namespace MyPA
{
    /// <summary>
    /// The sweep's card rules as one pure state policy: classification, the allowed action set and the
    /// default action — the model re-checks what the view rendered, the same way.
    /// </summary>
    public static class SweepThreadRules
    {
        /// <summary>
        /// Three kinds: a thread with a flag outside the swept folder is a task; otherwise one with an open
        /// linked task is linked; anything else is plain.
        /// </summary>
        public static SweepThreadKind Classify(IEnumerable<SweepThreadFlag> flags, bool hasOpenLinkedTask)
        {
            // A flag outside the swept folder is a promise; only flags still sitting in the swept folder are
            // ignorable archive markers.
            if (flags != null && flags.Any(f => f != null && !f.InSweptFolder)) return SweepThreadKind.Task;
            // Reached when there are no flags, or all sit in the swept folder.
            if (!hasOpenLinkedTask) return SweepThreadKind.Plain;
            return SweepThreadKind.Linked;
        }

        /// <summary>
        /// Shared array returned directly; callers must not write to it.
        /// </summary>
        private static readonly SweepAction[] PlainActions =
            { SweepAction.Flag, SweepAction.Complete, SweepAction.LinkToTask, SweepAction.Archive, SweepAction.Delete };

        /// <summary>
        /// A task waiting on someone also offers "Back to me"; a linked thread offers only Archive and Delete.
        /// </summary>
        public static IReadOnlyList<SweepAction> AllowedActions(SweepThreadKind kind, bool hasWaitingTask)
        {
            switch (kind)
            {
                case SweepThreadKind.Task:
                    // BackToMe appears only for a waiting task, which is what lets IsAllowed
                    // reject it elsewhere.
                    return hasWaitingTask
                        ? new[] { SweepAction.Archive, SweepAction.BackToMe, SweepAction.CompleteTask, SweepAction.Delete }
                        : new[] { SweepAction.Archive, SweepAction.CompleteTask, SweepAction.Delete };
                case SweepThreadKind.Linked:
                    return new[] { SweepAction.Archive, SweepAction.Delete };
                // Any kind other than Task or Linked, including values added later, falls back to
                // the plain set.
                default:
                    return PlainActions;
            }
        }

        /// <summary>
        /// Whether the model may act on this kind — the server's re-check of the view's rule, so a stale
        /// card can never carry out an action its kind never offered.
        /// </summary>
        public static bool IsAllowed(SweepThreadKind kind, bool hasWaitingTask, SweepAction action) =>
            AllowedActions(kind, hasWaitingTask).Contains(action);

        /// <summary>
        /// "Back to me" is the right reading only when the newest message really is from someone else;
        /// otherwise the user owes it again and Archive is the honest default.
        /// </summary>
        public static SweepAction DefaultAction(SweepThreadKind kind, bool hasWaitingTask, bool newestIsFromSomeoneElse)
        {
            // Only a combination that AllowedActions offers yields BackToMe, so the default always
            // passes IsAllowed.
            if (kind == SweepThreadKind.Task && hasWaitingTask && newestIsFromSomeoneElse)
            {
                return SweepAction.BackToMe;
            }
            return SweepAction.Archive;
        }

        /// <summary>
        /// The flag whose subject names the promise: the latest one by <see cref="SweepThreadFlag.When"/>.
        /// Only flags outside the swept folder qualify — the flag the tab's own archive folder carries is the
        /// record of an earlier sweep, never a promise.
        /// </summary>
        public static SweepThreadFlag PrincipalFlag(IEnumerable<SweepThreadFlag> flags)
        {
            if (flags == null) return null;
            // Flags with no When sort as MinValue, so any dated flag wins; among equals the first
            // in input order is kept.
            return flags.Where(f => f != null && !f.InSweptFolder)
                        .OrderByDescending(f => f.When ?? System.DateTime.MinValue)
                        .FirstOrDefault();
        }
    }
}
