/*
 * Connects the planner's cached task and appointment models to live Outlook COM items. Appointment
 * attachments are opened by saving them to a uniquely named temporary file and handing it to the
 * shell. Hyperlinks are pulled from item bodies and cached on the model so later calls skip
 * Outlook. Other helpers map the store that holds an item to a task set id, run actions over the
 * active inspector item or the explorer selection, and read MyPA custom properties. Title, due
 * date and schedule edits are written to Outlook first, and the cached model changes only when
 * that write reports success.
 */
using MyPA.Planning;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Returns true only when the attachment was saved and passed to the shell. Every other
        /// outcome returns false: an index below 1, no attachments, an index past the end, no temp
        /// path, or an exception during save or launch, which is logged.
        /// </summary>
        public bool OpenAppointmentAttachment(OutlookAppointment outlookAppointment, OutlookTaskAttachment attachment)
        {
            if (outlookAppointment == null)
            {
                throw new ArgumentNullException(nameof(outlookAppointment));
            }

            if (attachment == null)
            {
                throw new ArgumentNullException(nameof(attachment));
            }

            // Outlook attachment collections are 1-based, so an index of 0 or less cannot name an
            // attachment and Outlook is never touched.
            if (attachment.Index < 1)
            {
                return false;
            }

            // Set only inside the callback, so it stays false if TryWithAppointmentItem never runs
            // it.
            bool opened = false;

            TryWithAppointmentItem(outlookAppointment, item =>
            {
                Outlook.Attachments attachments = null;
                Outlook.Attachment attachmentObject = null;

                // Reading Attachments from the COM item can throw, and a failure is treated the
                // same as having no attachments.
                try
                {
                    attachments = item.Attachments;
                }
                catch
                {
                    attachments = null;
                }

                try
                {
                    // An index larger than Count, such as index 3 when Count is 2, means the
                    // descriptor no longer matches the item, so nothing is opened.
                    if (attachments == null || attachments.Count < attachment.Index)
                    {
                        return;
                    }

                    try
                    {
                        attachmentObject = attachments[attachment.Index];
                    }
                    catch
                    {
                        attachmentObject = null;
                    }

                    if (attachmentObject == null)
                    {
                        return;
                    }

                    try
                    {
                        // Returns null when the temporary directory cannot be created, and that
                        // case ends the attempt without an exception.
                        string tempPath = CreateTemporaryAttachmentPath(attachmentObject, attachment);
                        if (string.IsNullOrEmpty(tempPath))
                        {
                            return;
                        }

                        // The file must exist on disk before launch. UseShellExecute is set
                        // explicitly so the system's associated application opens the path instead
                        // of trying to run it as an executable.
                        attachmentObject.SaveAsFile(tempPath);
                        Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
                        opened = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Unable to open appointment attachment.", ex);
                    }
                }
                finally
                {
                    // Releasing in finally covers the early returns inside the try as well, so
                    // each COM reference taken above is released on every path.
                    if (attachmentObject != null)
                    {
                        Marshal.ReleaseComObject(attachmentObject);
                    }

                    if (attachments != null)
                    {
                        Marshal.ReleaseComObject(attachments);
                    }
                }
            });

            return opened;
        }

        /// <summary>
        /// The file name is chosen in order from Outlook's FileName, then the descriptor's
        /// DisplayName, then "attachment". Characters invalid in file names become '_', so
        /// "a:b.pdf" becomes "a_b.pdf" on Windows. A fresh GUID in N format (32 hex digits, no
        /// hyphens) is prefixed, so opening the same attachment twice writes two separate files.
        /// </summary>
        private static string CreateTemporaryAttachmentPath(Outlook.Attachment attachment, OutlookTaskAttachment descriptor)
        {
            string fileName = attachment?.FileName;

            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = descriptor?.DisplayName;
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "attachment";
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            // On Windows the invalid set includes both path separators, so a name containing them
            // stays a single file name inside the attachment directory.
            string safeName = new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());

            string directory = Path.Combine(Path.GetTempPath(), "MyPA", "Attachments");

            try
            {
                // CreateDirectory does nothing when the directory already exists, so this runs on
                // every call.
                Directory.CreateDirectory(directory);
            }
            catch (Exception ex)
            {
                Logger.LogError("Unable to create attachment directory.", ex);
                return null;
            }

            return Path.Combine(directory, string.Format("{0:N}_{1}", Guid.NewGuid(), safeName));
        }

        /// <summary>
        /// Returns false for a null attachment, or when the hidden property reads back as true. Any
        /// failure to get the accessor or to read the property leaves the attachment visible.
        /// </summary>
        private static bool ShouldDisplayAttachment(Outlook.Attachment attachment)
        {
            if (attachment == null)
            {
                return false;
            }

            Outlook.PropertyAccessor accessor = null;

            try
            {
                accessor = attachment.PropertyAccessor;
            }
            catch
            {
                accessor = null;
            }

            try
            {
                if (accessor != null)
                {
                    try
                    {
                        object hiddenValue = accessor.GetProperty(AttachmentHiddenProperty);
                        // Only a boxed bool equal to true hides the attachment; a missing value,
                        // false or any other type keeps it shown.
                        if (hiddenValue is bool hidden && hidden)
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        // Ignore errors retrieving the hidden flag and assume the attachment should be displayed.
                    }
                }
            }
            finally
            {
                if (accessor != null)
                {
                    Marshal.ReleaseComObject(accessor);
                }
            }

            return true;
        }

        /// <summary>
        /// Emails always yield an empty list. Other items return the cached list when one exists;
        /// otherwise the plain Body is read, HTMLBody is used if that body is blank, and the links
        /// are extracted. Whatever comes back, even an empty result, is stored non-null, so the
        /// next call returns early without going to Outlook.
        /// </summary>
        public IReadOnlyList<string> GetTaskHyperlinks(OutlookTask outlookTask)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            // For email types the empty list replaces whatever list was cached before.
            if (outlookTask.Type == OutlookTaskType.ReceivedEmail || outlookTask.Type == OutlookTaskType.SentEmail)
            {
                outlookTask.Hyperlinks = Array.Empty<string>();
                return outlookTask.Hyperlinks;
            }

            if (outlookTask.Hyperlinks != null)
            {
                return outlookTask.Hyperlinks;
            }

            List<string> hyperlinks = null;

            TryWithTaskItem(outlookTask, item =>
            {
                string body = string.Empty;

                try
                {
                    body = item.Body as string ?? string.Empty;
                }
                catch
                {
                    body = string.Empty;
                }

                // The HTML body is read only when the plain body is blank. HTML markup is then
                // scanned as-is, so links in attribute values can match.
                if (string.IsNullOrWhiteSpace(body))
                {
                    try
                    {
                        body = item.HTMLBody as string ?? string.Empty;
                    }
                    catch
                    {
                        // Ignore issues extracting the HTML body and fall back to an empty string.
                    }
                }

                hyperlinks = ExtractHyperlinks(body);
            });

            // hyperlinks is still null when the callback never ran. An empty list is cached
            // anyway, so the lookup is not repeated on later calls.
            if (hyperlinks == null)
            {
                outlookTask.Hyperlinks = Array.Empty<string>();
            }
            else
            {
                outlookTask.Hyperlinks = hyperlinks.Count > 0 ? hyperlinks : (IReadOnlyList<string>)Array.Empty<string>();
            }

            return outlookTask.Hyperlinks;
        }

        /// <summary>
        /// Follows the same caching and body fallback as GetTaskHyperlinks, but has no email-type
        /// shortcut.
        /// </summary>
        public IReadOnlyList<string> GetAppointmentHyperlinks(OutlookAppointment outlookAppointment)
        {
            if (outlookAppointment == null)
            {
                throw new ArgumentNullException(nameof(outlookAppointment));
            }

            if (outlookAppointment.Hyperlinks != null)
            {
                return outlookAppointment.Hyperlinks;
            }

            List<string> hyperlinks = null;

            TryWithAppointmentItem(outlookAppointment, item =>
            {
                string body = string.Empty;

                try
                {
                    body = item.Body as string ?? string.Empty;
                }
                catch
                {
                    body = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(body))
                {
                    try
                    {
                        body = item.HTMLBody as string ?? string.Empty;
                    }
                    catch
                    {
                        // Ignore issues extracting the HTML body and fall back to an empty string.
                    }
                }

                hyperlinks = ExtractHyperlinks(body);
            });

            if (hyperlinks == null)
            {
                outlookAppointment.Hyperlinks = Array.Empty<string>();
            }
            else
            {
                outlookAppointment.Hyperlinks = hyperlinks.Count > 0 ? hyperlinks : (IReadOnlyList<string>)Array.Empty<string>();
            }

            return outlookAppointment.Hyperlinks;
        }

        /// <summary>
        /// Each HyperlinkRegex match is normalized, kept only if it parses as an absolute URI, and
        /// deduplicated without regard to case. Two matches that differ only in letter case produce
        /// one entry, with the first one's spelling and position. Blank input returns an empty
        /// list, never null.
        /// </summary>
        private static List<string> ExtractHyperlinks(string body)
        {
            var results = new List<string>();

            if (string.IsNullOrWhiteSpace(body))
            {
                return results;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Match match in HyperlinkRegex.Matches(body))
            {
                string candidate = NormalizeHyperlink(match.Value);

                if (string.IsNullOrEmpty(candidate))
                {
                    continue;
                }

                if (!Uri.TryCreate(candidate, UriKind.Absolute, out _))
                {
                    continue;
                }

                if (seen.Add(candidate))
                {
                    results.Add(candidate);
                }
            }

            return results;
        }

        private static string NormalizeHyperlink(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return string.Empty;
            }

            // TrimStart and TrimEnd remove whole runs of the listed characters. For example,
            // "<x>)." loses the leading '<' and the trailing ">)." and becomes "x".
            return candidate.Trim().TrimStart('(', '[', '{', '<').TrimEnd('.', ',', ';', ')', ']', '}', '>', '"', '\'');
        }

        /// <summary>
        /// Returns the StoreID of the store that holds the item's parent, or null for a null item
        /// or any failure. A MAPIFolder parent gives its Store directly; any other parent is
        /// reached dynamically. The parent is released only when it is actually a COM object.
        /// </summary>
        string GetAccountEntryIdFromItem(object item)
        {
            if (item == null)
            {
                return null;
            }

            object parent = null;
            Outlook.Store store = null;

            try
            {
                parent = ((dynamic)item).Parent;

                if (parent is Outlook.MAPIFolder folder)
                {
                    store = folder.Store;
                }
                else
                {
                    store = (Outlook.Store)((dynamic)parent)?.Store;
                }

                return store?.StoreID;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (store != null)
                {
                    Marshal.ReleaseComObject(store);
                }

                if (parent != null && Marshal.IsComObject(parent))
                {
                    Marshal.ReleaseComObject(parent);
                }
            }
        }

        /// <summary>
        /// Maps the primary account to set 2 and every other account to set 1, comparing ids
        /// without regard to case. If both the given id and the primary id are null, string.Equals
        /// returns true and the result is 2.
        /// </summary>
        int GetTaskSetIdForAccount(string accountEntryId)
        {
            return string.Equals(accountEntryId, _settings.PrimaryAccountEntryId, StringComparison.OrdinalIgnoreCase)
                ? 2
                : 1;
        }

        /// <summary>
        /// Uses the same 2 or 1 mapping as GetTaskSetIdForAccount, but compares StoreID
        /// case-sensitively with ==. Exceptions from the COM calls reach the caller, unlike
        /// GetAccountEntryIdFromItem, though the references are still released.
        /// </summary>
        int GetTaskSetId(object item)
        {
            object parent = null;
            Outlook.Store store = null;
            try
            {
                parent = ((dynamic)item).Parent;
                store = (Outlook.Store)((dynamic)parent).Store;

                if (store.StoreID == _settings.PrimaryAccountEntryId)
                {
                    return 2;
                }

                return 1;
            }
            finally
            {
                if (store != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(store);
                }
                SafeRelease(parent);
            }
        }

        /// <summary>
        /// Adapts a plain action to the may-move variant by returning the item it was given, so
        /// that same reference is the one released afterwards.
        /// </summary>
        void ForEachSelectedItem(Action<object> action, Action<Outlook.Inspector> afterInspectorItem = null)
        {
            if (action == null)
            {
                return;
            }
            ForEachSelectedItemThatMayMove(item => {
                action(item);
                return item;
            }, afterInspectorItem);
        }
        /// <summary>
        /// For an inspector window, the action runs on its current item and afterInspectorItem is
        /// then called with that inspector. For an explorer, the action runs on each selected item
        /// in turn. Any other active window does nothing. The action's return value replaces the
        /// item reference, so finally releases the object the action returned.
        /// </summary>
        void ForEachSelectedItemThatMayMove(Func<object,object> action, Action<Outlook.Inspector> afterInspectorItem = null)
        {
            if (action == null)
            {
                return;
            }
            object active = null;
            Outlook.Selection sel = null;
            try
            {
                active = _outlookApp.ActiveWindow();
                if (active is Outlook.Inspector inspector)
                {
                    object item = null;
                    try
                    {
                        item = inspector.CurrentItem;
                        if (item != null)
                        {
                            item = action(item);
                        }
                    }
                    finally
                    {
                        SafeRelease(item);
                    }

                    // action might move the current inspector item to a different folder and
                    // so we want to switch to a new inspector so that the user can continue
                    // editing the item.
                    if (afterInspectorItem == null) {
                        return;
                    }
                    afterInspectorItem(inspector);
                    return;
                }

                if (!(active is Outlook.Explorer explorer))
                {
                    return;
                }

                sel = explorer.Selection;
                if (sel == null)
                {
                    return;
                }

                // Count is read once before the loop, and the selection is indexed from 1 to Count
                // inclusive.
                int total = sel.Count;
                for (int i = 1; i <= total; i++)
                {
                    object item = null;
                    try
                    {
                        item = sel[i];
                        if (item != null)
                        {
                            item = action(item);
                        }
                    }
                    finally
                    {
                        SafeRelease(item);
                    }
                }
            }
            finally
            {
                // This outer finally releases the selection and then the window on every exit,
                // including the early returns in the inspector branch.
                SafeRelease(sel);
                SafeRelease(active);
            }
        }

        /// <summary>
        /// Returns 0 when the property is missing, is not an int, or the read throws, so a stored 0
        /// cannot be told apart from an absent property.
        /// </summary>
        static int GetUserIntProp(Outlook.PropertyAccessor acc, string daslName)
        {
            try
            {
                var v = acc.GetProperty(daslName); return v is int i ? i : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns null instead of 0 for a missing, non-int or unreadable value, so callers can
        /// tell an unset property from a stored 0.
        /// </summary>
        static int? GetUserIntPropNullable(Outlook.PropertyAccessor acc, string daslName)
        {
            try
            {
                var v = acc.GetProperty(daslName);
                return v is int i ? i : (int?)null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null for a failed read, a non-string value, or a string that is empty or
        /// whitespace.
        /// </summary>
        static string GetUserStringProp(Outlook.PropertyAccessor acc, string daslName)
        {
            try { return acc.GetProperty(daslName) as string is string s && !string.IsNullOrWhiteSpace(s) ? s : null; }
            catch { return null; }
        }

        /// <summary>
        /// Only one property is requested, so element 0 holds its value, and an unset value becomes
        /// 0 minutes.
        /// </summary>
        public static int GetMailItemTaskDuration(Outlook._MailItem mailItem) =>
            PropertyReads.ReadInts(mailItem, DASL_MyPA_Duration)[0] ?? 0;

        public static int GetMailItemTaskStatus(Outlook._MailItem mailItem) =>
            PropertyReads.ReadInts(mailItem, DASL_MyPA_Status)[0] ?? 0;

        /// <summary>
        /// Keeps null, so an intensity that was never set is distinct from an explicit 0.
        /// </summary>
        public static int? GetMailItemTaskIntensity(Outlook._MailItem item)
        {
            return PropertyReads.ReadInts(item, DASL_MyPA_Intensity)[0];
        }

        public static int? GetItemTaskIntensity(object item)
        {
            return PropertyReads.ReadInts(item, DASL_MyPA_Intensity)[0];
        }

        /// <summary>
        /// Reads the duration from the item in the active inspector window.
        /// </summary>
        public TimeSpan GetTaskDuration()
        {
            var curItem = _outlookApp.ActiveInspector().CurrentItem;
            return GetTaskDuration(curItem);
        }

        /// <summary>
        /// Both branches read a value in minutes: a TaskItem uses TotalWork, so 90 gives 1 hour 30
        /// minutes, and a MailItem uses the custom duration property, with 0 when it is unset. Any
        /// other item type throws InvalidOperationException.
        /// </summary>
        public TimeSpan GetTaskDuration(object curItem)
        {
            if (curItem is Outlook.TaskItem t)
            {
				return TimeSpan.FromMinutes(t.TotalWork);
            }
            else if (curItem is Outlook.MailItem mi)
            {
                int dur = GetMailItemTaskDuration(mi);
                return TimeSpan.FromMinutes(dur);
            }
			throw new InvalidOperationException();
        }

        /// <summary>
        /// Only Task and Checkpoint entries can be renamed; other types return false without
        /// touching Outlook. A null title is stored as an empty string both in Outlook and in the
        /// model.
        /// </summary>
        public bool UpdateTaskTitle(OutlookTask outlookTask, string title)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            if (outlookTask.Type != OutlookTaskType.Task && outlookTask.Type != OutlookTaskType.Checkpoint)
            {
                return false;
            }

            bool success = TryWithTaskItem(outlookTask, item =>
            {
                if (item is Outlook.TaskItem taskItem)
                {
                    taskItem.Subject = title ?? string.Empty;
                    taskItem.Save();
                }
            });

            if (success)
            {
                outlookTask.Title = title ?? string.Empty;
            }

            return success;
        }

        /// <summary>
        /// The due date is applied to both TaskItem and MailItem. On success the model's DueDate
        /// becomes the date part or OutlookNoDate. A set due date pulls StartDate back when it is
        /// unset (MinValue) or later; for example, a start three days after the new due date moves
        /// onto the due date. Clearing the due date also resets StartDate to OutlookNoDate.
        /// </summary>
        public bool UpdateTaskDueDate(OutlookTask outlookTask, DateTime? dueDate)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            bool success = TryWithTaskItem(outlookTask, item =>
            {
                if (item is Outlook.TaskItem taskItem)
                {
                    ApplyDueDate(taskItem, dueDate, true);
                    return;
                }

                if (item is Outlook.MailItem mailItem)
                {
                    ApplyDueDate(mailItem, dueDate, true);
                }
            });

            if (success)
            {
                outlookTask.DueDate = dueDate?.Date ?? OutlookNoDate;
                if (dueDate.HasValue)
                {
                    var normalizedDueDate = dueDate.Value.Date;
                    if (outlookTask.StartDate == DateTime.MinValue || outlookTask.StartDate > normalizedDueDate)
                    {
                        outlookTask.StartDate = normalizedDueDate;
                    }
                }
                else
                {
                    outlookTask.StartDate = OutlookNoDate;
                }
            }

            return success;
        }

        /// <summary>
        /// Time of day is dropped from both dates before the check, and a start after the due date
        /// throws ArgumentException before Outlook is touched. Equal dates are allowed.
        /// </summary>
        public bool UpdateTaskSchedule(OutlookTask outlookTask, DateTime? startDate, DateTime? dueDate)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            DateTime? normalizedStart = startDate?.Date;
            DateTime? normalizedDue = dueDate?.Date;

            if (normalizedStart.HasValue && normalizedDue.HasValue && normalizedStart.Value > normalizedDue.Value)
            {
                throw new ArgumentException("Start date cannot be after the due date.");
            }

            bool success = TryWithTaskItem(outlookTask, item =>
            {
                if (item is Outlook.TaskItem taskItem)
                {
                    ApplySchedule(taskItem, normalizedStart, normalizedDue, true);
                    return;
                }

                if (item is Outlook.MailItem mailItem)
                {
                    ApplySchedule(mailItem, normalizedStart, normalizedDue, true);
                }
            });

            if (success)
            {
                // An absent start or due date is stored in the model as DateTime.MinValue, and
                // only after Outlook accepted the change.
                outlookTask.StartDate = normalizedStart ?? DateTime.MinValue;
                outlookTask.DueDate = normalizedDue ?? DateTime.MinValue;
            }

            return success;
        }
    }
}
