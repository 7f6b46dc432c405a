using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MyPA.Planning;

namespace MyPA
{
	/// <summary>
	/// The one-off message shown after an email has been filed, until the user
	/// asks not to see it again. Failing is safe: a message this does not show
	/// loses nothing.
	/// </summary>
	public static class FilingNotices
	{
		/// <summary>
		/// After the ribbon buttons filed the mail they were asked about. Flagged
		/// mail is reported first; completed mail only when nothing was flagged.
		/// </summary>
		public static void AfterRibbonAction(IReadOnlyList<MailFiling> filed)
		{
			// Null or empty input shows nothing.
			if (filed == null || filed.Count == 0) return;

			var flagged = filed.Where(f => f.Kind == MailFilingKind.Marked).ToList();
			// At most one notice per call. Flagged mail wins, and completed mail is reported only
			// when nothing was flagged.
			if (flagged.Count > 0)
			{
				// Only the first item's folder is named. Three flagged emails in different folders
				// still read "3 emails moved to" that one folder.
				var folder = flagged[0].FolderPath;
				Show("ShowFlaggedMoveNotice",
					flagged.Count == 1
						? "Moved to " + folder + ". It's still on your task list."
						: flagged.Count + " emails moved to " + folder + ". They're still on your task list.",
					"MyPA keeps emails you've made into tasks there, out of your inbox. "
					+ "You can choose the folder in Settings > Email.");
				return;
			}

			var completed = filed.Where(f => f.Kind == MailFilingKind.Read).ToList();
			if (completed.Count > 0)
			{
				var folder = completed[0].FolderPath;
				Show("ShowCompletedArchiveNotice",
					completed.Count == 1
						? "Completed, and moved to " + folder + "."
						: completed.Count + " emails completed, and moved to " + folder + ".",
					"Completed email tasks are filed in your archive, where you can still "
					+ "find them in Outlook. You can choose the folder in Settings > Email.");
			}
		}

		/// <summary>
		/// After emails were linked to a task: says where the link went and how to see it.
		/// </summary>
		public static void AfterLinkToTask(IReadOnlyList<MailFiling> filed, string taskTitle, int emailCount)
		{
			// The title is trimmed. A blank title reads "the task".
			var what = string.IsNullOrWhiteSpace(taskTitle) ? "the task" : "“" + taskTitle.Trim() + "”";
			// Only completed filings name a folder. With null filed, the headline gives no folder.
			var movedTo = filed != null
				? filed.FirstOrDefault(f => f.Kind == MailFilingKind.Read)?.FolderPath
				: null;
			string headline;
			// The count comes from emailCount, not from filed. Zero reads "0 emails linked".
			if (emailCount == 1)
				headline = "Linked to " + what + (movedTo != null ? ", and moved to " + movedTo + "." : ".");
			else
				headline = emailCount + " emails linked to " + what
					+ (movedTo != null ? ", and moved to " + movedTo + "." : ".");

			// Shares its setting with the appointment notice, so "don't show again" silences both.
			Show("ShowLinkedEmailNotice", headline,
				"To see the emails on a task, open the Planner and select the Emails button "
				+ "on the task's card. Replies in the same conversation are filed with the task too.");
		}

		/// <summary>The same confirmation for an appointment, which points to the Day Plan instead.</summary>
		public static void AfterLinkToAppointment(IReadOnlyList<MailFiling> filed, string appointmentTitle, int emailCount)
		{
			var what = string.IsNullOrWhiteSpace(appointmentTitle) ? "the appointment" : "“" + appointmentTitle.Trim() + "”";
			var movedTo = filed != null
				? filed.FirstOrDefault(f => f.Kind == MailFilingKind.Read)?.FolderPath
				: null;
			string headline;
			if (emailCount == 1)
				headline = "Linked to " + what + (movedTo != null ? ", and moved to " + movedTo + "." : ".");
			else
				headline = emailCount + " emails linked to " + what
					+ (movedTo != null ? ", and moved to " + movedTo + "." : ".");

			Show("ShowLinkedEmailNotice", headline,
				"To see the emails on a meeting, open the Planner's Day Plan and select the Emails button "
				+ "on the meeting's card. Replies in the same conversation are filed with the meeting too.");
		}

		static void Show(string settingName, string headline, string detail)
		{
			try
			{
				var settings = MyPACore.Properties.Settings.Default;
				var enabled = settings[settingName];
				// A missing, non-bool or false setting means no notice.
				if (!(enabled is bool) || !(bool)enabled) return;

				var window = new FilingNoticeWindow(headline, detail);
				// Modal, so the caller waits until the notice is closed.
				window.ShowDialog();
				if (window.DontShowAgain)
				{
					// Saved at once so the choice holds even if nothing else saves settings.
					settings[settingName] = false;
					settings.Save();
				}
			}
			catch (Exception ex)
			{
				// Every failure, including an unknown setting name, is logged and swallowed so
				// filing goes on.
				Logger.LogError("Could not show the filing notice.", ex);
			}
		}
	}
}
