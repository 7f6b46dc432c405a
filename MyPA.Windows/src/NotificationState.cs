using System;
using System.Runtime.InteropServices;

namespace MyPA
{
	/// <summary>
	/// Whether a window that shows itself unasked may interrupt now. Windows says when the user
	/// is presenting, running something full screen, or has asked for quiet.
	/// </summary>
	internal static class NotificationState
	{
		private enum QueryUserNotificationState
		{
			NotPresent = 1,
			Busy = 2,
			RunningDirect3DFullScreen = 3,
			PresentationMode = 4,
			AcceptsNotifications = 5,
			QuietTime = 6,
			App = 7
		}

		[DllImport("shell32.dll")]
		private static extern int SHQueryUserNotificationState(out QueryUserNotificationState state);

		/// <summary>True when nothing says not to; otherwise false with the reason.</summary>
		public static bool MayInterrupt(out string reason)
		{
			reason = null;
			QueryUserNotificationState state;
			try
			{
				// A failed query is not a reason to hold back.
				if (SHQueryUserNotificationState(out state) != 0) return true;
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				return true;
			}

			switch (state)
			{
				case QueryUserNotificationState.Busy:
				case QueryUserNotificationState.RunningDirect3DFullScreen:
				case QueryUserNotificationState.App:
					reason = "something is running full screen";
					return false;
				case QueryUserNotificationState.PresentationMode:
					reason = "the user is presenting";
					return false;
				case QueryUserNotificationState.QuietTime:
					reason = "Windows is in quiet time";
					return false;
				case QueryUserNotificationState.NotPresent:
					reason = "the screen is locked or the user is away";
					return false;
				default:
					return true;
			}
		}
	}
}
