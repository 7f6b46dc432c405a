using System;

namespace MyPA
{
	/// <summary>
	/// When a burst of replan requests is acted on. The first request fixes the burst's deadline;
	/// every later one restarts the wait for calm, but never past that deadline.
	/// </summary>
	internal static class ReplanCadence
	{
		/// <summary>
		/// The latest the burst begun now may wait: the first request's own delay is always
		/// honoured, and the burst runs on no longer than the ceiling beyond that.
		/// </summary>
		public static DateTime BurstDeadline(DateTime now, TimeSpan delay, TimeSpan ceiling)
		{
			return now + (delay > ceiling ? delay : ceiling);
		}

		/// <summary>How long this request waits: its own delay, cut short at the burst's deadline.</summary>
		public static TimeSpan WaitFor(DateTime now, DateTime deadline, TimeSpan delay)
		{
			TimeSpan left = deadline - now;
			TimeSpan wait = delay < left ? delay : left;
			return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
		}
	}
}
