/*
 * Manages the per-day grid of task slots and turns it into calendar blocks. LiftBlockOut and
 * PutBlockBack remove and restore a task's contiguous minutes, keeping each slot's minutes map,
 * task list, category list and 15-minute fill count in step. MarkBoundarySlots flags the slots
 * beside meeting and lunch runs, and ComputeBoundaryDistances turns those flags into distances, so
 * the marking pass has to run first. PlanTaskBlocks walks every slot of every day in order, merges
 * adjacent compatible slots into one pending block whose look comes from BuildSlotPresentation,
 * and writes blocks out through DayPlanState helpers. The remaining members format body rows,
 * round times to quarter hours and sort generated appointments into kept and rewritable ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using MyPA.Planning;
using MyPA.Tasks;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Lift a contiguous placement back out of <paramref name="day"/>.
        /// The fit measurement just proved the whole duration fits, so the
        /// walk below should always complete; the null return is kept as a
        /// guard rather than expected behaviour.
        /// </summary>
        private LiftedBlock LiftBlockOut(TaskDay day, OutlookTask task, int startIdx, int minutes)
        {
            // The record starts with the requested span; SlotMinutes then gets one (slot index,
            // minutes taken) pair per slot drained, which is exactly what PutBlockBack replays.
            LiftedBlock lifted = new LiftedBlock
            {
                Day = day, Task = task, StartIndex = startIdx, Minutes = minutes
            };

            int remaining = minutes;
            // Walks forward from startIdx until every requested minute is taken or the grid ends.
            for (int j = startIdx; j < day.Slots.Count && remaining > 0; j++)
            {
                TaskSlot slot = day.Slots[j];
                int held;
                // A placement is contiguous, so the walk stops at the first slot where the task
                // holds no minutes; remaining is then still above zero.
                if (slot.MinutesByTask == null ||
                    !slot.MinutesByTask.TryGetValue(task, out held) || held <= 0)
                {
                    break;
                }

                // Takes only what the slot holds, capped by what is still owed. Example: lifting
                // 40 minutes over slots holding 15, 15 and 15 takes 15, 15 and 10, and the third
                // slot keeps 5.
                int take = Math.Min(held, remaining);
                lifted.SlotMinutes.Add(new KeyValuePair<int, int>(j, take));

                if (held - take > 0)
                {
                    slot.MinutesByTask[task] = held - take;
                }
                else
                {
                    // Fully drained: the task leaves this slot entirely, so
                    // its accounting entry and its category count go with the
                    // minutes.
                    slot.MinutesByTask.Remove(task);
                    // Filtered by reference, so only entries that are this very task object leave
                    // the list.
                    slot.Tasks?.RemoveAll(t => ReferenceEquals(t, task));
                    // Runs after the Remove above, so the check for other tasks sharing the
                    // category no longer sees this one.
                    DropCategoryIfUnused(slot, task.Category);
                }

                // The fill count drops by the minutes taken, floored at zero; any slot left below
                // 15 used minutes is no longer marked full.
                slot.TimeUsedUp = Math.Max(0, slot.TimeUsedUp - take);
                if (slot.TimeUsedUp < 15) slot.NoOverload = false;
                remaining -= take;
            }

            // Null means the walk ran out of slots holding the task before the full duration was
            // found.
            return remaining == 0 ? lifted : null;
        }

        /// <summary>
        /// Put a lifted placement back, on every slot it came out of.
        /// </summary>
        private void PutBlockBack(LiftedBlock lifted)
        {
            // Accepts the null that LiftBlockOut can return, restoring nothing.
            if (lifted == null) return;
            foreach (KeyValuePair<int, int> entry in lifted.SlotMinutes)
            {
                // The stored keys index Day.Slots directly, so slots must not be inserted or
                // removed between the lift and this call.
                TaskSlot slot = lifted.Day.Slots[entry.Key];
                if (slot.MinutesByTask == null)
                {
                    slot.MinutesByTask = new Dictionary<OutlookTask, int>();
                }

                int held;
                bool existed = slot.MinutesByTask.TryGetValue(lifted.Task, out held);
                // Adds to any minutes the task still holds. Example: a slot that kept 5 minutes
                // and gets 10 back ends with 15.
                slot.MinutesByTask[lifted.Task] = (existed ? held : 0) + entry.Value;

                // Only a task that had no entry rejoins Tasks and Categories; an existing entry
                // means the lift never removed it from them.
                if (!existed)
                {
                    if (slot.Tasks == null) slot.Tasks = new List<OutlookTask>();
                    slot.Tasks.Add(lifted.Task);
                    if (!string.IsNullOrEmpty(lifted.Task.Category))
                    {
                        if (slot.Categories == null) slot.Categories = new List<string>();
                        // Contains uses the list's default string equality, which is
                        // case-sensitive, while DropCategoryIfUnused matches case-insensitively.
                        if (!slot.Categories.Contains(lifted.Task.Category))
                        {
                            slot.Categories.Add(lifted.Task.Category);
                        }
                    }
                }

                // Mirrors the lift: the fill count is capped at 15, and reaching 15 marks the slot
                // full again.
                slot.TimeUsedUp = Math.Min(15, slot.TimeUsedUp + entry.Value);
                if (slot.TimeUsedUp >= 15) slot.NoOverload = true;
            }
        }

        /// <summary>
        /// Drop a category name from the slot's category list when no task on
        /// the slot still carries it.
        /// </summary>
        private static void DropCategoryIfUnused(TaskSlot slot, string category)
        {
            // Nothing to drop for a blank category or a slot with no category list.
            if (string.IsNullOrEmpty(category) || slot.Categories == null)
            {
                return;
            }

            // Consults the tasks still holding minutes in MinutesByTask, not the Tasks list, and
            // matches category names case-insensitively; any match keeps the category.
            if (slot.MinutesByTask != null &&
                slot.MinutesByTask.Keys.Any(
                    t => string.Equals(t.Category, category, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // List.Remove uses default equality, so it removes only the first entry spelled
            // exactly as given.
            slot.Categories.Remove(category);
        }

        /// <summary>
        /// Where meetings and lunch actually end, not where the nominal
        /// meeting-buffer policy ends.
        /// </summary>
        private void MarkBoundarySlots(IList<TaskDay> days)
        {
            // Flags only the immediate neighbours of each meeting or lunch run, never the run
            // slots themselves; days with no slots are skipped.
            foreach (TaskDay day in days)
            {
                List<TaskSlot> slots = day.Slots;
                if (slots == null || slots.Count == 0) continue;

                // Clear any markers from a prior run.
                for (int i = 0; i < slots.Count; i++)
                {
                    // Clearing first makes the flags reflect only the current IsAppointment and
                    // IsLunch values, so a rerun after the grid changes leaves no stale flags.
                    slots[i].BeforeMeeting = false;
                    slots[i].AfterMeeting = false;
                    slots[i].BeforeLunch = false;
                    slots[i].AfterLunch = false;
                }

                // Mark the slot immediately before / after each meeting or lunch run.
                for (int i = 0; i < slots.Count; i++)
                {
                    bool inMeeting = slots[i].IsAppointment;
                    bool inLunch = slots[i].IsLunch;
                    if (!inMeeting && !inLunch) continue;

                    // Example: a meeting in slots 3 and 4 sets BeforeMeeting on slot 2 and
                    // AfterMeeting on slot 5; slot 3 and 4 see each other as appointments and set
                    // nothing. One free slot between two meetings gets both flags, and the first
                    // and last slots lack a neighbour on one side.
                    if (i > 0)
                    {
                        TaskSlot prev = slots[i - 1];
                        // The tests look only at the neighbour's own kind, so a lunch slot next to
                        // a meeting can carry BeforeMeeting or AfterMeeting.
                        if (inMeeting && !prev.IsAppointment) prev.BeforeMeeting = true;
                        if (inLunch && !prev.IsLunch) prev.BeforeLunch = true;
                    }
                    if (i < slots.Count - 1)
                    {
                        TaskSlot next = slots[i + 1];
                        if (inMeeting && !next.IsAppointment) next.AfterMeeting = true;
                        if (inLunch && !next.IsLunch) next.AfterLunch = true;
                    }
                }
            }
        }

        /// <summary>
        /// For each slot, compute the distance to the nearest meeting boundary on
        /// either side, and to the nearest lunch boundary on either side.
        /// <para>
        /// Convention: a nearby slot has a SMALL non-negative value, a far slot has a
        /// LARGE value. A value of 1000000 means "no boundary found in that direction
        /// anywhere in the day".
        /// </para>
        /// <para>
        /// DistToMeetingLeft  = number of slots from the nearest AfterMeeting run before this slot
        /// DistToMeetingRight = number of slots from this slot to the next BeforeMeeting slot
        /// DistToLunchLeft    = number of slots from the nearest AfterLunch run before this slot
        /// DistToLunchRight   = number of slots from this slot to the next BeforeLunch slot
        /// </para>
        /// </summary>
        private void ComputeBoundaryDistances(IList<TaskDay> days)
        {
            // Sentinel for "no boundary"; its negative is used below as "no marker seen yet"
            // during the left-to-right scans.
            const int far = 1000000;

            // Reads the Before/After flags that MarkBoundarySlots writes, so that pass has to run
            // over the same days first or these distances describe old boundaries.
            foreach (TaskDay day in days)
            {
                List<TaskSlot> slots = day.Slots;
                if (slots == null || slots.Count == 0) continue;

                // Reset
                for (int i = 0; i < slots.Count; i++)
                {
                    // Every slot starts at far, so a direction with no marker keeps the sentinel
                    // after the scans.
                    slots[i].DistToMeetingLeft = far;
                    slots[i].DistToMeetingRight = far;
                    slots[i].DistToLunchLeft = far;
                    slots[i].DistToLunchRight = far;
                }

                // Meetings, scanning left-to-right (Left = distance to AfterMeeting markers).
                int lastAfterMeeting = -far;
                // Example: AfterMeeting on slot 5 gives slot 5 a distance of 0 and slot 7 a
                // distance of 2, while slots 0 to 4 keep far; a later AfterMeeting slot replaces 5
                // as the nearest one.
                for (int i = 0; i < slots.Count; i++)
                {
                    if (slots[i].AfterMeeting) lastAfterMeeting = i;
                    if (lastAfterMeeting > -far)
                        slots[i].DistToMeetingLeft = i - lastAfterMeeting;
                }

                // Meetings, scanning right-to-left (Right = distance to BeforeMeeting markers).
                int nextBeforeMeeting = far;
                // Example: BeforeMeeting on slot 2 gives slot 0 a distance of 2 and slot 2 a
                // distance of 0; slots after 2 keep far unless another BeforeMeeting lies further
                // right.
                for (int i = slots.Count - 1; i >= 0; i--)
                {
                    if (slots[i].BeforeMeeting) nextBeforeMeeting = i;
                    if (nextBeforeMeeting < far)
                        slots[i].DistToMeetingRight = nextBeforeMeeting - i;
                }

                // Lunch, scanning left-to-right.
                int lastAfterLunch = -far;
                // Same left scan as for meetings, measured from AfterLunch flags.
                for (int i = 0; i < slots.Count; i++)
                {
                    if (slots[i].AfterLunch) lastAfterLunch = i;
                    if (lastAfterLunch > -far)
                        slots[i].DistToLunchLeft = i - lastAfterLunch;
                }

                // Lunch, scanning right-to-left.
                int nextBeforeLunch = far;
                // Same right scan as for meetings, measured to BeforeLunch flags.
                for (int i = slots.Count - 1; i >= 0; i--)
                {
                    if (slots[i].BeforeLunch) nextBeforeLunch = i;
                    if (nextBeforeLunch < far)
                        slots[i].DistToLunchRight = nextBeforeLunch - i;
                }
            }
        }

        /// <summary>
        /// How close the nearest block of <paramref name="task"/>'s own minutes
        /// sits to the group <paramref name="startIdx"/>..<c>startIdx+slotCount-1</c>,
        /// counted in slots of empty grid between the two groups.
        /// <para>
        /// A group whose edge is adjacent to another of the task's time scores 0;
        /// when the task has no other time anywhere on the day this returns
        /// <see cref="int.MaxValue"/>.
        /// </para>
        /// </summary>
        private static int MinGapToSameTaskRun(TaskDay day, OutlookTask task, int startIdx, int slotCount)
        {
            // A slotCount of 0 or 1 makes the group a single slot at startIdx.
            int endIdx = startIdx + Math.Max(0, slotCount - 1);
            int gap = int.MaxValue;

            // Scans left and stops at the nearest slot where the task has any entry, even one of 0
            // minutes, since only the key is tested.
            for (int i = startIdx - 1; i >= 0; i--)
            {
                if (day.Slots[i].MinutesByTask != null && day.Slots[i].MinutesByTask.ContainsKey(task))
                {
                    // Counts the empty slots between the two groups. Example: group starting at
                    // slot 5 with the task found at slot 2 gives 5 - 3 = 2.
                    gap = Math.Min(gap, startIdx - (i + 1));
                    break;
                }
            }

            // Scans right from just past the group. Example: group 5..6 with the task at slot 7
            // gives 7 - 7 = 0, the adjacent case.
            for (int i = endIdx + 1; i < day.Slots.Count; i++)
            {
                if (day.Slots[i].MinutesByTask != null && day.Slots[i].MinutesByTask.ContainsKey(task))
                {
                    gap = Math.Min(gap, i - (endIdx + 1));
                    break;
                }
            }

            // Still int.MaxValue when neither scan found the task.
            return gap;
        }

        private static bool IsLargeTask(OutlookTask t)
        {
            // The threshold is inclusive: an estimate equal to it counts as large.
            return t.EstimatedMinutes >= LargeTaskThresholdMins;
        }

        private static int MinChunkMinutes(OutlookTask t)
        {
            // Tasks no longer than ArchiveProgressInterval get their whole estimate as the
            // smallest chunk, so they are never split below their length.
            if (t.EstimatedMinutes <= ArchiveProgressInterval) return t.EstimatedMinutes;
            if (t.EstimatedMinutes <= LargeTaskThresholdMins) return 15;
            // Only tasks over the large threshold reach here; Intensity is compared with 2, so a
            // null intensity falls to the 15-minute chunk.
            return t.Intensity == 2 ? MaxCheckpointMinutes : 15;
        }

        /// <summary>
        /// The identity keys carried by a block's tasks, for the
        /// did-this-block-change check. Falls back to the fixed-cost
        /// identity of the placed task set when no task id is left among them.
        /// </summary>
        internal static IEnumerable<string> BlockNameKeys(
            IEnumerable<OutlookTask> tasks,
            DateTime date)
        {
            // A null sequence and null entries are both tolerated and simply yield no tasks.
            List<OutlookTask> placed = (tasks ?? Enumerable.Empty<OutlookTask>())
                .Where(t => t != null).ToList();

            // Blank ids are skipped; duplicate ids are kept as they appear.
            List<string> ids = placed
                .Select(t => t.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
            if (ids.Count > 0) return ids;

            // No task id left among the placed tasks: fall back to the
            // day-keyed fixed-cost identity built from their titles. When
            // that yields nothing, the empty id list is returned.
            string fixedCostKey = TaskBlockIdentity.FixedCostKey(
                placed.Select(t => t.Title), date);
            // Only a non-null fixed-cost key is used; otherwise the empty id list goes back.
            if (fixedCostKey != null) return new List<string> { fixedCostKey };

            return ids;
        }

        /// <summary>
        /// Walks each day's slots in order and groups adjacent slots into blocks: an empty slot, a
        /// change between hard and ordinary slots, a failed merge or the end of a day closes the
        /// block in progress. The block already on the calendar from a prior run, given by
        /// currentAutoApptContext, can be adopted by the first slot it matches, and is trimmed to
        /// its boundary when no slot takes it.
        /// </summary>
        private void PlanTaskBlocks(
            ReplanRun run,
            IList<TaskDay> days,
            int taskSetId,
            IList<OutlookAppointment> appts,
            string accountEntryId,
            DateTime plannableFrom,
            CurrentAutoAppointmentContext currentAutoApptContext = null)
        {
            // Decides whether the matched slot continues the block already on the calendar rather
            // than starting a new one.
            bool ShouldContinueCurrentAutoAppointment(
                TaskSlot slot,
                SlotTaskInfo slotInfo,
                CurrentAutoAppointmentContext context)
            {
                if (context == null)
                {
                    return false;
                }

                // Fixed-cost slots never continue it.
                if (IsFixedCostSlot(slot))
                {
                    return false;
                }

                // A single task id is passed only for a slot with exactly one raw task; otherwise
                // null is passed and a single-task block cannot continue.
                string nextSlotSingleTaskId = slotInfo.RawTaskCount == 1 &&
                                              slot?.Tasks != null &&
                                              slot.Tasks.Count > 0
                    ? slot.Tasks[0]?.Id
                    : null;

                return ShouldContinueBlockInProgress(
                    context.IsMultiTask,
                    context.SingleTaskId,
                    slotInfo.RawTaskCount,
                    nextSlotSingleTaskId);
            }

            // Lunch, commute and meeting buffer slots count as hard; a null slot does not.
            bool IsHardSlot(TaskSlot slot)
            {
                if (slot == null)
                {
                    return false;
                }

                TaskSlotMarker hardMarkers =
                    TaskSlotMarker.Lunch |
                    TaskSlotMarker.CommuteTo |
                    TaskSlotMarker.CommuteFrom |
                    TaskSlotMarker.PreMeetingBuffer |
                    TaskSlotMarker.PostMeetingBuffer;

                return (slot.Markers & hardMarkers) != TaskSlotMarker.None;
            }

            // Reduces a slot's task list to the flags and picks the merge and presentation logic
            // reads.
            SlotTaskInfo AnalyzeSlotTasks(TaskSlot slot)
            {
                if (slot?.Tasks == null || slot.Tasks.Count == 0)
                {
                    return SlotTaskInfo.Empty;
                }

                List<OutlookTask> slotTasks = slot.Tasks;
                int rawTaskCount = slotTasks.Count;
                // SingleTask is set from the raw count, before null entries are filtered.
                OutlookTask singleTask = rawTaskCount == 1 ? slotTasks[0] : null;

                bool hasTasks = false;
                // Seeded from the slot's Checkpoint marker, then also set by any checkpoint-type
                // task below.
                bool containsRealTask = slot?.HasMarker(TaskSlotMarker.Checkpoint) ?? false;
                bool containsHighPriority = false;
                bool containsHighIntensity = false;
                bool anyId = false;
                bool anyPrivate = false;
                OutlookTask firstTask = null;
                OutlookTask lastSlotTask = null;

                foreach (OutlookTask task in slotTasks)
                {
                    // Null entries are skipped; the first non-null task becomes both FirstTask and
                    // the initial last task.
                    if (task == null) continue;

                    if (!hasTasks)
                    {
                        hasTasks = true;
                        firstTask = task;
                        lastSlotTask = task;
                    }

                    if (task.Type == OutlookTaskType.Checkpoint)
                    {
                        containsRealTask = true;
                        // lastSlotTask ends as the last checkpoint-type task, or the first task
                        // when there is none.
                        lastSlotTask = task;
                    }

                    if (task.Priority == 2) containsHighPriority = true;

                    // A missing intensity counts as 1, so only an explicit 2 or more marks high
                    // intensity.
                    int intensity = task.Intensity ?? 1;
                    if (intensity >= 2) containsHighIntensity = true;

                    if (task.Private) anyPrivate = true;
                    if (!string.IsNullOrEmpty(task.Id)) anyId = true;
                }

                // A list holding only nulls is treated like an empty slot.
                if (!hasTasks)
                {
                    return SlotTaskInfo.Empty;
                }

                return new SlotTaskInfo(
                    hasTasks,
                    rawTaskCount,
                    containsRealTask,
                    containsHighPriority,
                    containsHighIntensity,
                    anyId,
                    anyPrivate,
                    firstTask,
                    lastSlotTask,
                    singleTask);
            }

            // State of the run currently being accumulated and the last
            // placed task in it; FlushBlock writes the run out.
            PlannedBlock pendingBlock = null;
            OlBusyStatus pendingBusy = OlBusyStatus.olFree;
            DateTime pendingStart = DateTime.MinValue, pendingEnd = DateTime.MinValue;
            string pendingSubject = null, pendingCategories = null;
            TaskSlot pendingSlotHead = null;
            OutlookAppointment pendingInternal = null;
            bool pendingIsOOO = false, extendDuration = false;
            bool pendingIsMultiGroup = false, pendingHideDetails = false;
            bool pendingHasHighPriority = false, pendingHasHighIntensity = false;
            bool pendingContainsCheckpoint = false;
            Dictionary<OutlookTask, int> pendingMinutesByTask = null;
            List<OutlookTask> pendingTaskOrder = null;
            HashSet<string> pendingTaskCategories = null;
            List<TaskSlot> pendingSlots = null;
            StringBuilder bodySb = null;

            // Ensures the prior calendar block is adopted or trimmed at most once per call.
            bool currentAutoApptConsumed = false;
            // Block ids come from an allocator per account entry id held by the run.
            TaskBlockIdAllocator blockIds = run.AllocatorFor(accountEntryId);
            OutlookTask lastTask = null;

            // The block in progress is handed to the DayPlanState steps and taken back after.
            DayPlanState State() => new DayPlanState
            {
                run = run, accountEntryId = accountEntryId, plannableFrom = plannableFrom, blockIds = blockIds, appts = appts,
                pendingBlock = pendingBlock, pendingInternal = pendingInternal, pendingBusy = pendingBusy,
                pendingStart = pendingStart, pendingEnd = pendingEnd, pendingSubject = pendingSubject,
                pendingCategories = pendingCategories, pendingSlotHead = pendingSlotHead, pendingSlots = pendingSlots,
                bodySb = bodySb, extendDuration = extendDuration, pendingIsMultiGroup = pendingIsMultiGroup,
                pendingHideDetails = pendingHideDetails, pendingHasHighPriority = pendingHasHighPriority,
                pendingHasHighIntensity = pendingHasHighIntensity, pendingContainsCheckpoint = pendingContainsCheckpoint,
                pendingMinutesByTask = pendingMinutesByTask, pendingTaskOrder = pendingTaskOrder,
                pendingTaskCategories = pendingTaskCategories, lastTask = lastTask
            };
            // Copies the helper's results back into the locals; pendingIsOOO is not part of
            // DayPlanState and stays local.
            void Take(DayPlanState a)
            {
                pendingBlock = a.pendingBlock; pendingInternal = a.pendingInternal; pendingBusy = a.pendingBusy;
                pendingStart = a.pendingStart; pendingEnd = a.pendingEnd; pendingSubject = a.pendingSubject;
                pendingCategories = a.pendingCategories; pendingSlotHead = a.pendingSlotHead; pendingSlots = a.pendingSlots;
                bodySb = a.bodySb; extendDuration = a.extendDuration; pendingIsMultiGroup = a.pendingIsMultiGroup;
                pendingHideDetails = a.pendingHideDetails; pendingHasHighPriority = a.pendingHasHighPriority;
                pendingHasHighIntensity = a.pendingHasHighIntensity; pendingContainsCheckpoint = a.pendingContainsCheckpoint;
                pendingMinutesByTask = a.pendingMinutesByTask; pendingTaskOrder = a.pendingTaskOrder;
                pendingTaskCategories = a.pendingTaskCategories; lastTask = a.lastTask;
            }
            // Each wrapper snapshots the pending locals, lets the helper change the snapshot by
            // ref, then copies them back with Take.
            void FlushBlock() { var a = State(); FlushPendingBlock(ref a); Take(a); }
            void AppendTaskToPendingBlockResult(TaskSlot slot) { var a = State(); AddSlotTasksToPending(slot, ref a); Take(a); }
            // This wrapper does not call Take, so only changes NoteTaskStart makes through objects
            // the snapshot shares with the locals are kept.
            void SeedBlockInFlight(DateTime start) { var a = State(); NoteTaskStart(start, ref a); }
            void TrimBlockInFlight(OutlookAppointment appt, DateTime end) { var a = State(); TrimInternalAppointment(appt, end, ref a); Take(a); }

            foreach (TaskDay day in days)
            {
                foreach (TaskSlot slot in day.Slots)
                {
                    SlotTaskInfo slotInfo = AnalyzeSlotTasks(slot);
                    // An empty slot ends the block in progress; the next task slot starts a new
                    // one.
                    if (!slotInfo.HasTasks)
                    {
                        FlushBlock();
                        continue;
                    }

                    // A block never mixes hard and ordinary slots: a change of kind in either
                    // direction closes it before any merge is tried.
                    bool isHard = IsHardSlot(slot);
                    if (pendingBlock != null)
                    {
                        bool openIsHard = pendingSlots != null && pendingSlots.Any(IsHardSlot);
                        if ((openIsHard && !isHard) || (!openIsHard && isHard))
                        {
                            FlushBlock();
                        }
                    }

                    bool containsRealTask = slotInfo.ContainsRealTask;
                    // A slot may join a group when it holds a real task but no checkpoint, or when
                    // its info allows grouping on its own.
                    bool shouldCanGroup = (containsRealTask && !slotInfo.ContainsCheckpoint) || slotInfo.CanGroup;
                    bool containsHighPriority = slotInfo.ContainsHighPriority;
                    bool containsHighIntensity = slotInfo.ContainsHighIntensity;

                    // A run merge extends the block in progress over the
                    // adjacent slot (a local run decision that places no task).
                    if (pendingBlock != null && pendingEnd.TimeOfDay == slot.Start && !pendingContainsCheckpoint && !slotInfo.ContainsCheckpoint)
                    {
                        // Merging needs the slot to start exactly where the block ends (time of
                        // day only) and no checkpoint on either side. The branches are tried in
                        // order: a multi-task block takes the slot; a details-hidden block takes a
                        // real-task slot; an ordinary block takes a slot whose only task is its
                        // last task; an ordinary block takes any groupable slot.
                        bool mergeBlock = false, matchingTask = false, markAsMulti = false;
                        if (pendingIsMultiGroup)
                        {
                            mergeBlock = true;
                            markAsMulti = true;
                        }
                        else if (pendingHideDetails && containsRealTask)
                        {
                            mergeBlock = true;
                            markAsMulti = true;
                        }
                        else if (!pendingHideDetails && slotInfo.RawTaskCount == 1 && slotInfo.SingleTask == lastTask)
                        {
                            mergeBlock = true;
                            matchingTask = true;
                        }
                        else if (!pendingHideDetails && shouldCanGroup)
                        {
                            mergeBlock = true;
                            markAsMulti = true;
                        }

                        if (mergeBlock)
                        {
                            // The block end moves to this slot's end on the current day.
                            pendingEnd = day.Date + slot.End;
                            if (pendingSlots != null) pendingSlots.Add(slot);
                            // Grouped merges add the slot's tasks to the block's totals; a
                            // same-task merge only flags that the duration grew.
                            if (markAsMulti) AppendTaskToPendingBlockResult(slot);
                            if (matchingTask) extendDuration = true;

                            // The flags only ever turn on while the block grows; a later ordinary
                            // slot does not clear them.
                            if (containsHighPriority && !pendingHasHighPriority) pendingHasHighPriority = true;
                            if (containsHighIntensity && !pendingHasHighIntensity) pendingHasHighIntensity = true;
                            // Recolour from the actual contents: high priority
                            // or intensity can arrive after the first slot the
                            // block holds. An out-of-office block keeps its status.
                            if (!pendingIsOOO && (pendingHasHighPriority || pendingHasHighIntensity))
                            {
                                pendingBusy = OlBusyStatus.olBusy;
                                pendingBlock.BusyStatus = (int)OlBusyStatus.olBusy;
                            }
                            // Skips the presentation, flush and reset below, so the block keeps
                            // its subject and categories from its first slot.
                            continue;
                        }
                    }

                    // The presentation is built before the flush but applied only after it, to the
                    // block this slot opens.
                    SlotPresentation presentation = BuildSlotPresentation(slot, slotInfo);

                    // Closes the previous block, as this slot could not merge into it.
                    FlushBlock();

                    // The block in progress inherits the slot: keep its
                    // placed identity and extend it over the slot, or trim
                    // it at its boundary when the slot does not continue it.
                    if (!currentAutoApptConsumed && currentAutoApptContext != null &&
                        currentAutoApptContext.MatchesSlot(day.Date, slot, slotInfo))
                    {
                        // The prior calendar block is tied to this slot, whether it continues or
                        // is trimmed.
                        pendingInternal = currentAutoApptContext.Appointment;

                        if (ShouldContinueCurrentAutoAppointment(slot, slotInfo, currentAutoApptContext))
                        {
                            // The existing appointment is reused: it joins this task set and its
                            // entry id is pinned so the block rewrites that entry.
                            pendingInternal.TaskSetId = taskSetId;
                            pendingInternal.Generated = true;
                            pendingBlock = new PlannedBlock
                            {
                                PinnedEntryId = pendingInternal.Id
                            };
                            // Registers the entry with the run so its block id and content hash
                            // are known when the block is written out.
                            run.RegisterExisting(accountEntryId, new ExistingBlock
                            {
                                EntryId = pendingInternal.Id,
                                BlockId = pendingInternal.BlockId,
                                ContentHash = pendingInternal.BlockContentHash,
                                Start = pendingInternal.StartTime
                            });
                            // The block keeps the existing appointment's start, which may be
                            // earlier than this slot's start.
                            pendingStart = pendingInternal.StartTime;
                            pendingEnd = day.Date + slot.End;
                            SeedBlockInFlight(pendingStart);
                        }
                        else
                        {
                            // The slot does not continue the block in
                            // progress: the old span keeps its trimmed
                            // occupancy and the new slot opens a fresh block.
                            TrimBlockInFlight(
                                pendingInternal,
                                currentAutoApptContext.TrimBoundary);
                            // Cleared so a fresh block and appointment are created below for this
                            // slot.
                            pendingInternal = null;
                        }

                        currentAutoApptConsumed = true;
                        currentAutoApptContext.MarkConsumed();
                        // Fall through: the slot is adopted like any other run.
                    }

                    // When adoption set pendingBlock, its identity and start are kept; otherwise a
                    // new block and appointment start at this slot.
                    if (pendingBlock == null)
                    {
                        pendingBlock = new PlannedBlock();
                        pendingInternal = new OutlookAppointment
                        {
                            TaskSetId = taskSetId,
                            Generated = true,
                            AccountEntryId = accountEntryId
                        };
                        pendingStart = day.Date + slot.Start;
                        pendingEnd = day.Date + slot.End;
                        SeedBlockInFlight(pendingStart);
                    }

                    // The slot opening the block decides its subject, categories, status and
                    // flags; merged slots later change only busy status, end and totals.
                    pendingSubject = presentation.Subject;
                    pendingCategories = presentation.Categories;
                    pendingBusy = presentation.BusyStatus;
                    pendingIsOOO = presentation.IsOOO;
                    pendingSlotHead = slot;
                    pendingHideDetails = presentation.HideDetails;
                    pendingIsMultiGroup = shouldCanGroup;
                    pendingHasHighPriority = containsHighPriority;
                    pendingHasHighIntensity = containsHighIntensity;
                    pendingContainsCheckpoint = slotInfo.ContainsCheckpoint;

                    // Per-task minutes, task order and a case-insensitive category set are kept
                    // only for multi-task blocks.
                    pendingMinutesByTask = pendingIsMultiGroup ? new Dictionary<OutlookTask, int>() : null;
                    pendingTaskOrder = pendingIsMultiGroup ? new List<OutlookTask>() : null;
                    pendingTaskCategories = pendingIsMultiGroup
                        ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        : null;

                    if (pendingIsMultiGroup) AppendTaskToPendingBlockResult(slot);

                    // The slot list restarts with this slot, feeding the hard-slot test for the
                    // next slot.
                    pendingSlots = new List<TaskSlot> { slot };
                    bodySb = new StringBuilder();

                    pendingBlock.Subject = presentation.Subject;
                    pendingBlock.Categories = presentation.Categories ?? string.Empty;
                    pendingBlock.BusyStatus = (int)presentation.BusyStatus;
                    pendingBlock.Importance = (int)presentation.Importance;
                    pendingBlock.Sensitivity = (int)presentation.Sensitivity;
                    // Generated blocks carry no reminder and start with an empty body.
                    pendingBlock.ReminderMinutes = 0;
                    pendingBlock.Body = string.Empty;
                    pendingBlock.Start = pendingStart;
                    pendingBlock.End = pendingEnd;

                    // A visible multi-task block has no last task, so the same-task merge branch
                    // cannot match it; otherwise the single task, or the first task, is
                    // remembered.
                    lastTask = pendingIsMultiGroup && !pendingHideDetails
                        ? null
                        : (slotInfo.SingleTask ?? slotInfo.FirstTask);
                }

                // Flushing at each day's end keeps every block inside one day.
                FlushBlock();
            }

            // ===========================================================
            // No slot took over the block in progress: trim it so it stops
            // exactly at the boundary and keeps its identity.
            // ===========================================================
            if (currentAutoApptContext != null && !currentAutoApptContext.Consumed)
            {
                Logger.LogInfo(
                    $"No slot took over the block in progress on {accountEntryId}; " +
                    $"trimming it to {currentAutoApptContext.TrimBoundary:t}.");

                // Trimming here keeps the existing appointment's identity while cutting it at the
                // context's boundary.
                TrimBlockInFlight(
                    currentAutoApptContext.Appointment,
                    currentAutoApptContext.TrimBoundary);
                currentAutoApptContext.MarkConsumed();
            }
        }

        /// <summary>
        /// Splits on semicolons, then commas, trims each part and skips empty ones. Example: "Work;
        /// Admin, Home ;;" yields Work, Admin and Home; a blank string yields nothing.
        /// </summary>
        private IEnumerable<string> EnumerateCategories(string categoriesString)
        {
            if (string.IsNullOrWhiteSpace(categoriesString))
            {
                yield break;
            }

            string[] partsFromSemicolons = categoriesString
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string block in partsFromSemicolons)
            {
                string[] commaParts = block.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string cat in commaParts)
                {
                    string trimmed = cat.Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                        yield return trimmed;
                }
            }
        }

        /// <summary>
        /// Per-slot presentation: the subject, categories, busy status,
        /// importance, sensitivity and OOO flag of the block a slot opens.
        /// </summary>
        private SlotPresentation BuildSlotPresentation(TaskSlot slot, SlotTaskInfo slotInfo)
        {
            // Defaults used when the slot adds nothing: a free, normal "Tasks" block with no
            // categories.
            SlotPresentation presentation = new SlotPresentation
            {
                Subject = "Tasks",
                Categories = "",
                BusyStatus = OlBusyStatus.olFree,
                Importance = OlImportance.olImportanceNormal,
                Sensitivity = OlSensitivity.olNormal,
                IsOOO = false,
                BodyLines = ""
            };

            // A slot without tasks only decides its out-of-office status.
            if (!slotInfo.HasTasks)
            {
                presentation.IsOOO = slot != null && slot.MarkOutOfOffice;
                if (presentation.IsOOO)
                {
                    presentation.BusyStatus = OlBusyStatus.olOutOfOffice;
                }
                return presentation;
            }

            List<OutlookTask> slotTasks = slot.Tasks;
            OutlookTask firstTask = slotInfo.FirstTask;
            bool containsRealTask = slotInfo.ContainsRealTask;
            bool highPriority = slotInfo.ContainsHighPriority;
            bool highIntensity = slotInfo.ContainsHighIntensity;
            bool markBusy = highPriority || highIntensity;

            string checkpointSubject = null;
            // A checkpoint slot that also holds other work gets a combined subject, e.g. "🧭
            // Checkpoint and other scheduled work" with the default title.
            if (slotInfo.ContainsCheckpoint && slotTasks != null &&
                slotTasks.Any(t => t != null && t.Type != OutlookTaskType.Checkpoint))
            {
                string baseSubject = BuildCheckpointSubject();
                checkpointSubject = (string.IsNullOrWhiteSpace(baseSubject) ? "🧭 Checkpoint" : baseSubject.Trim()) +
                                    " and other scheduled work";
            }

            // Without a real task the subject names the work and details stay visible; otherwise
            // the subject is blank unless combined with a checkpoint and details are hidden.
            if (!containsRealTask)
            {
                presentation.Subject = checkpointSubject ?? ResolveAutoSlotSubject(slot, slotInfo, firstTask);
                presentation.Categories = EnsureAutoAppointmentCategory(firstTask?.Category ?? string.Empty, markBusy);
                presentation.HideDetails = false;
            }
            else
            {
                presentation.Subject = checkpointSubject ?? "";
                presentation.Categories = EnsureAutoAppointmentCategory(firstTask?.Category ?? string.Empty, markBusy);
                presentation.HideDetails = true;
            }

            // Status precedence: out of office wins, then busy for high priority or intensity,
            // else free.
            presentation.IsOOO = slot.MarkOutOfOffice;
            presentation.BusyStatus = presentation.IsOOO
                ? OlBusyStatus.olOutOfOffice
                : markBusy ? OlBusyStatus.olBusy : OlBusyStatus.olFree;
            presentation.Importance = highPriority ? OlImportance.olImportanceHigh : OlImportance.olImportanceNormal;
            // One private task makes the whole block private.
            presentation.Sensitivity = slotInfo.AnyPrivate ? OlSensitivity.olPrivate : OlSensitivity.olNormal;
            return presentation;
        }

        private string ResolveAutoSlotSubject(TaskSlot slot, SlotTaskInfo slotInfo, OutlookTask firstTask)
        {
            string subject = firstTask?.Title;

            // Fallback order: first task title, then checkpoint title, then the configured lunch
            // title, then an empty string.
            if (string.IsNullOrWhiteSpace(subject) &&
                slotInfo.ContainsCheckpoint)
            {
                subject = BuildCheckpointSubject();
            }

            if (string.IsNullOrWhiteSpace(subject) &&
                slot != null &&
                slot.IsLunch)
            {
                string configuredLunchTitle =
                    _settings?.LunchApptTitle;

                if (!string.IsNullOrWhiteSpace(configuredLunchTitle))
                {
                    string trimmedLunchTitle =
                        configuredLunchTitle.Trim();

                    // Adds the sandwich prefix only when the trimmed lunch title lacks it, so it
                    // never appears twice.
                    subject = trimmedLunchTitle.StartsWith(
                        "🥪",
                        StringComparison.Ordinal)
                        ? trimmedLunchTitle
                        : "🥪 " + trimmedLunchTitle;
                }
            }

            return string.IsNullOrWhiteSpace(subject)
                ? ""
                : subject;
        }

        private string BuildCheckpointSubject()
        {
            string baseTitle =
                _settings?.CheckpointApptTitle;

            // Never returns a blank subject: a missing setting gives the default title.
            if (string.IsNullOrWhiteSpace(baseTitle))
            {
                return "🧭 Checkpoint";
            }

            string trimmedTitle = baseTitle.Trim();

            // The compass prefix is added only when absent. Example: "  Weekly review " becomes "🧭
            // Weekly review".
            if (!trimmedTitle.StartsWith("🧭", StringComparison.Ordinal))
            {
                return "🧭 " + trimmedTitle;
            }

            return trimmedTitle;
        }

        /// <summary>
        /// Writes one body line per task in the slot, using the minutes that task holds in this
        /// slot.
        /// </summary>
        private void AppendBodyRowsForSlot(TaskSlot slot, bool includeLeadingNewline, StringBuilder sb)
        {
            if (slot?.Tasks == null || slot.Tasks.Count == 0)
            {
                return;
            }

            List<OutlookTask> tasksInSlot = slot.Tasks;

            // The separating blank line is added only when earlier text exists.
            if (includeLeadingNewline && sb.Length > 0)
            {
                sb.AppendLine();
            }

            foreach (OutlookTask task in tasksInSlot)
            {
                if (task == null)
                    continue;

                string emoji = task.Type == OutlookTaskType.Checkpoint
                    ? "🧭"
                    : "✅";

                // A one-minute estimate replaces the type emoji with a stopwatch.
                if (task.EstimatedMinutes == 1)
                {
                    emoji = "⏱\uFE0F";
                }

                string rawTitle = string.IsNullOrWhiteSpace(task.Title)
                    ? "(Untitled)"
                    : task.Title;

                // Email tasks have their subject normalized and a mail emoji added; checkpoint
                // tasks always show the fixed title.
                if (task.Type == OutlookTaskType.ReceivedEmail ||
                    task.Type == OutlookTaskType.SentEmail)
                {
                    rawTitle = StripPrefixesFromSubject(rawTitle);
                    emoji += " 📧";
                }
                else if (task.Type == OutlookTaskType.Checkpoint)
                {
                    rawTitle = "Checkpoint";
                }

                int minutes = 0;
                if (slot.MinutesByTask != null && slot.MinutesByTask.TryGetValue(task, out int m))
                {
                    minutes = m;
                }

                // Minutes fall back in turn from the slot's entry to the task estimate to the
                // slot's length, then to 15.
                if (minutes <= 0 && task.EstimatedMinutes > 0)
                {
                    minutes = task.EstimatedMinutes;
                }

                if (minutes <= 0)
                {
                    minutes = (int)Math.Round((slot.End - slot.Start).TotalMinutes);

                    if (minutes <= 0)
                    {
                        minutes = 15;
                    }
                }

                string minutesText = minutes == 1 ? "1 min" : $"{minutes} mins";

                // Only the first listed category is shown, or "Uncategorised" when none parses.
                string firstCategory = EnumerateCategories(task.Category).FirstOrDefault() ?? "Uncategorised";

                string emojiPrefix = string.IsNullOrWhiteSpace(emoji) ? string.Empty : $"{emoji} ";
                // Example: task "Draft plan" in category "Work, Admin" holding 10 minutes gives "✅
                // Draft plan (Work, 10 mins)".
                sb.AppendLine($"{emojiPrefix}{rawTitle} ({firstCategory}, {minutesText})");
            }
        }

        /// <summary>
        /// Same row format as AppendBodyRowsForSlot, but over a block's task order and its summed
        /// minutes.
        /// </summary>
        private void AppendBodyRowsForTasks(
            List<OutlookTask> taskOrder,
            Dictionary<OutlookTask, int> minutesByTask,
            bool includeLeadingNewline,
            StringBuilder sb)
        {
            if (taskOrder == null || taskOrder.Count == 0)
            {
                return;
            }

            if (includeLeadingNewline && sb.Length > 0)
            {
                sb.AppendLine();
            }

            foreach (OutlookTask task in taskOrder)
            {
                if (task == null)
                    continue;

                string emoji = task.Type == OutlookTaskType.Checkpoint
                    ? "🧭"
                    : "✅";

                if (task.EstimatedMinutes == 1)
                {
                    emoji = "⏱\uFE0F";
                }

                string rawTitle = string.IsNullOrWhiteSpace(task.Title)
                    ? "(Untitled)"
                    : task.Title;

                if (task.Type == OutlookTaskType.ReceivedEmail ||
                    task.Type == OutlookTaskType.SentEmail)
                {
                    rawTitle = StripPrefixesFromSubject(rawTitle);
                    emoji += " 📧";
                }
                else if (task.Type == OutlookTaskType.Checkpoint)
                {
                    rawTitle = "Checkpoint";
                }

                int minutes = 0;
                if (minutesByTask != null && minutesByTask.TryGetValue(task, out int m))
                {
                    minutes = m;
                }

                // There is no slot-length fallback here, so a task with no entry and no estimate
                // shows "0 mins".
                if (minutes <= 0 && task.EstimatedMinutes > 0)
                {
                    minutes = task.EstimatedMinutes;
                }

                string minutesText = minutes == 1 ? "1 min" : $"{minutes} mins";

                string firstCategory = EnumerateCategories(task.Category).FirstOrDefault() ?? "Uncategorised";

                string emojiPrefix = string.IsNullOrWhiteSpace(emoji) ? string.Empty : $"{emoji} ";
                sb.AppendLine($"{emojiPrefix}{rawTitle} ({firstCategory}, {minutesText})");
            }
        }

        private static string StripPrefixesFromSubject(string subject)
        {
            // Delegates subject cleanup for email tasks to ConversationText.NormalizeSubject.
            return ConversationText.NormalizeSubject(subject);
        }

        public TimeSpan RoundDownToNearestTimescale(TimeSpan time)
        {
            // Keeps only the Hours component and floors minutes to a quarter hour, so whole days
            // and seconds are dropped. Example: 09:44:30 becomes 09:30.
            return new TimeSpan(time.Hours, (time.Minutes / 15) * 15, 0);
        }

        public DateTime RoundToNearestTimescale(
            DateTime time,
            bool roundUp = false)
        {
            if (roundUp)
            {
                // Rounds minutes up to the next quarter; seconds are ignored, so 10:00:30 stays
                // 10:00. Example: 10:07 gives (7 + 14) / 15 = 1, so 10:15.
                int roundedMinutes =
                    ((time.Minute + 15 - 1) / 15) * 15;

                int hour = time.Hour;
                int extraDays = 0;

                // A minute of 46 or more rounds to 60 and carries into the hour. Example: 10:50
                // becomes 11:00, and 23:50 becomes midnight of the next day.
                if (roundedMinutes >= 60)
                {
                    roundedMinutes = 0;
                    hour++;

                    if (hour >= 24)
                    {
                        hour = 0;
                        extraDays = 1;
                    }
                }

                return new DateTime(
                    time.Year,
                    time.Month,
                    time.Day,
                    hour,
                    roundedMinutes,
                    0)
                    .AddDays(extraDays);
            }

            // Rounding down floors the minute and drops seconds. Example: 10:14 becomes 10:00.
            return new DateTime(
                time.Year,
                time.Month,
                time.Day,
                time.Hour,
                (time.Minute / 15) * 15,
                0);
        }

        public DateTime RoundToNearestQuarterHour(DateTime time)
        {
            // Rounds to the nearer quarter with halves going up. Example: 10:07:30 is 607.5
            // minutes, 40.5 quarters, rounded to 41, giving 10:15; 23:53 rounds to 1440 minutes,
            // the next midnight.
            double minutes =
                Math.Round(
                    time.TimeOfDay.TotalMinutes / 15,
                    MidpointRounding.AwayFromZero) * 15;

            return time.Date.AddMinutes(minutes);
        }

        public DateTime RoundDownToNearestQuarterHour(DateTime time)
        {
            // Floors the full time of day, seconds included. Example: 10:29:59 becomes 10:15.
            double minutes = Math.Floor(time.TimeOfDay.TotalMinutes / 15) * 15;
            return time.Date.AddMinutes(minutes);
        }

        internal static bool ShouldContinueBlockInProgress(
            bool? currentIsMultiTask,
            string currentSingleTaskId,
            int nextSlotTaskCount,
            string nextSlotSingleTaskId)
        {
            // No block in progress: nothing to continue (the run starts fresh).
            if (!currentIsMultiTask.HasValue)
            {
                return false;
            }

            // Multi-task blocks absorb any adjacent slot.
            if (currentIsMultiTask.Value)
            {
                return true;
            }

            // Single-task block: only continue when the adjacent slot has exactly
            // one task and its Id matches. Empty, multi-task, or id-mismatched slots
            // close the block.
            if (nextSlotTaskCount != 1)
            {
                return false;
            }

            if (string.IsNullOrEmpty(nextSlotSingleTaskId))
            {
                return false;
            }

            // Ids compare case-insensitively; a null current id never matches a non-empty next id.
            return string.Equals(
                nextSlotSingleTaskId,
                currentSingleTaskId,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits generated appointments into those a replan may rewrite and
        /// those it keeps. Past blocks stay as immovable facts, except a
        /// second past block with the same start, end and title, which is
        /// superseded as a duplicate. Every future block with an entry id is
        /// superseded and offered for rewriting.
        /// </summary>
        internal static GeneratedBlockClassification ClassifyGeneratedBlocks(
            IEnumerable<OutlookAppointment> appointments,
            DateTime now)
        {
            GeneratedBlockClassification result = new GeneratedBlockClassification();
            // Tracks past blocks already seen by start, end and title, with titles compared
            // case-insensitively.
            HashSet<string> seenPastSlotKeys =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (OutlookAppointment appt in
                appointments ?? Enumerable.Empty<OutlookAppointment>())
            {
                // Only generated appointments are considered; others are neither kept nor
                // rewritten.
                if (appt == null || !appt.Generated)
                {
                    continue;
                }

                // A block starting exactly at now counts as past.
                if (appt.StartTime <= now)
                {
                    // A past block without an entry id is left out of both lists.
                    if (string.IsNullOrEmpty(appt.Id))
                    {
                        continue;
                    }

                    // Round-trip "O" formatting makes the key exact to the tick, so blocks
                    // differing by any fraction of a second are not duplicates.
                    string slotKey =
                        appt.StartTime.ToString("O", CultureInfo.InvariantCulture) + "|" +
                        appt.EndTime.ToString("O", CultureInfo.InvariantCulture) + "|" +
                        (appt.Title ?? string.Empty);

                    // The first past block with a key is kept untouched; each later one with the
                    // same key is superseded and offered for rewriting.
                    if (!seenPastSlotKeys.Add(slotKey))
                    {
                        result.Superseded.Add(appt);
                        result.Rewritable.Add(new ExistingBlock
                        {
                            EntryId = appt.Id,
                            BlockId = appt.BlockId,
                            ContentHash = appt.BlockContentHash,
                            Start = appt.StartTime
                        });
                    }
                }
                else if (!string.IsNullOrEmpty(appt.Id))
                {
                    // Every future block with an entry id is superseded and rewritable; a future
                    // block without one is skipped.
                    result.Superseded.Add(appt);
                    result.Rewritable.Add(new ExistingBlock
                    {
                        EntryId = appt.Id,
                        BlockId = appt.BlockId,
                        ContentHash = appt.BlockContentHash,
                        Start = appt.StartTime
                    });
                }
            }

            return result;
        }

    }
}
