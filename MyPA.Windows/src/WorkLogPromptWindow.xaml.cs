using System;
using System.Collections.Generic;
using MyPA.Planning;
using MyPA.Tasks;

namespace MyPA
{
    /// <summary>
    /// A small modal window that hosts <see cref="WorkLogPrompt"/> - the question asked when <em>Done</em>
    /// is pressed - and writes what it says.
    /// </summary>
    public partial class WorkLogPromptWindow : ModernWindow
    {
        /// <summary>What the person answered, once the dialog closes with a yes.</summary>
        public WorkLogPromptResult Result { get; private set; }

        /// <summary>
        /// Private: built only through AskAndRecord.
        /// </summary>
        private WorkLogPromptWindow(string question, int suggestedMinutes, DateTime now)
        {
            this.InitializeComponent();
            var prompt = new WorkLogPrompt();
            prompt.Answered += (s, result) =>
            {
                // Stored before DialogResult is set, because setting it closes the window and
                // ShowDialog's caller reads Result.
                this.Result = result;
                this.DialogResult = true;
            };
            // Cancel makes AskAndRecord return false, which holds the close back.
            prompt.Cancelled += (s, e) => this.DialogResult = false;
            this.PromptHost.Content = prompt;
            // Prepared after hosting, so its deferred focus lands inside the window.
            prompt.Prepare(question, suggestedMinutes, now);
        }

        /// <summary>
        /// Ask how long was spent on the given tasks today, when those tasks have just been closed out,
        /// and record the answer.
        /// </summary>
        /// <remarks>
        /// Returns true to carry on closing the tasks' blocks: an answer either way, or a question that could
        /// not be asked. This is the whole of the prompt-on-'Done' behaviour, so a failure in it - and there
        /// should never be one - leaves the close completing rather than stranding a task whose block an
        /// Outlook reminder could then bring back; only Cancel holds the close back.
        /// </remarks>
        public static bool AskAndRecord(IReadOnlyList<OutlookTask> tasks)
        {
            // With nothing to ask or nowhere to record, the close carries on without a question.
            if (tasks == null || tasks.Count == 0 || !WorkLogRecorder.CanRecord) return true;
            try
            {
                // One moment serves both the suggestion and the prefilled range, so they agree.
                var now = DateTime.Now;
                var window = new WorkLogPromptWindow(WorkLogRecorder.BuildQuestion(tasks),
                    WorkLogRecorder.Suggest(tasks, now), now);
                // Closing from the title bar also returns false, so it counts as Cancel.
                if (window.ShowDialog() != true) return false;  // Cancelled.

                // A Nothing yet answer still returns true; Record logs nothing for it.
                WorkLogRecorder.Record(tasks, window.Result);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not ask how long the work took.", ex);
                return true;
            }
        }

        /// <summary>
        /// The same question, put by an entry's identity rather than by a task. Resolves the task first and
        /// delegates.
        /// </summary>
        public static bool AskAndRecordFor(string entryId)
        {
            // The task is resolved from the live store or loaded afresh; a failure gives null.
            var task = WorkLogRecorder.ResolveTask(entryId);
            // Nothing resolved means there is nothing to ask about, so the close carries on.
            return task == null || WorkLogPromptWindow.AskAndRecord(new[] { task });
        }
    }
}
