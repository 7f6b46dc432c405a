using System;
using System.Collections.Generic;
using System.Text;
using MyPA.Planning;
using MyPA.Tasks;
using OlBusyStatus = Microsoft.Office.Interop.Outlook.OlBusyStatus;
using MAPIFolder = Microsoft.Office.Interop.Outlook.MAPIFolder;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// The state of turning one account's planned days into blocks: the run the blocks go to,
        /// and the block being gathered from adjacent slots until it is flushed.
        /// </summary>
        private struct DayPlanState
        {
            public ReplanRun run;
            public string accountEntryId;
            public DateTime plannableFrom;
            public TaskBlockIdAllocator blockIds;
            public IList<OutlookAppointment> appts;

            public PlannedBlock pendingBlock;
            public OutlookAppointment pendingInternal;
            public OlBusyStatus pendingBusy;
            public DateTime pendingStart, pendingEnd;
            public string pendingSubject, pendingCategories;
            public TaskSlot pendingSlotHead;
            public List<TaskSlot> pendingSlots;
            public StringBuilder bodySb;
            public bool extendDuration;
            public bool pendingIsMultiGroup, pendingHideDetails;
            public bool pendingHasHighPriority, pendingHasHighIntensity;
            public bool pendingContainsCheckpoint;
            public Dictionary<OutlookTask, int> pendingMinutesByTask;
            public List<OutlookTask> pendingTaskOrder;
            public HashSet<string> pendingTaskCategories;
            public OutlookTask lastTask;
        }

        /// <summary>The accounts gathered so far, one per entry id.</summary>
        private struct AccountListState
        {
            public List<PlannerAccountInfo> results;
        }

        /// <summary>The folders gathered so far, one per entry id; the set owns them.</summary>
        private struct FolderSetState
        {
            public HashSet<string> ids;
            public List<MAPIFolder> folders;
        }
    }
}
