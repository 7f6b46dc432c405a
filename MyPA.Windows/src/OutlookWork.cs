using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MyPA.Planning;

namespace MyPA
{
	/// <summary>
	/// Runs one piece of Outlook work off the caller's thread, bounded by a deadline, and tells
	/// Outlook's health how it went: answered, abandoned past the deadline, or failed. Work that
	/// the health holds back is not started at all. Outlook work takes its turn on one queue;
	/// cooperative work (short reads, and units that must not wait behind others) runs alongside.
	/// </summary>
	internal static class OutlookWork
	{
		/// <summary>The one queue: a unit holds it until its work has really ended.</summary>
		private static readonly SemaphoreSlim Queue = new SemaphoreSlim(1, 1);

		/// <summary>
		/// True when the work ran to its end in time. A failure or a missed deadline is logged
		/// and returned as false, never rethrown; work past its deadline is left to finish alone.
		/// <paramref name="settled"/> runs once the work has ended, however it ended, or at once
		/// when it is not started.
		/// </summary>
		public static async Task<bool> RunAsync(OutlookHealth health, OutlookWorkKind kind, TimeSpan deadline, Action work,
			string what, Action settled = null, bool cooperative = false)
		{
			if (work == null || (health != null && !health.MayStart(kind, DateTime.UtcNow)))
			{
				if (work != null) Logger.LogInfo(what + ": not started, Outlook is " + health.State + ".");
				settled?.Invoke();
				return false;
			}

			if (!cooperative) await Queue.WaitAsync().ConfigureAwait(true);

			var watch = Stopwatch.StartNew();
			Task run = Task.Run(() =>
			{
				try { work(); }
				finally
				{
					if (!cooperative) Queue.Release();
					settled?.Invoke();
				}
			});
			// Resumes on the caller's context, so the result is handled there.
			if (await Task.WhenAny(run, Task.Delay(deadline)).ConfigureAwait(true) != run)
			{
				health?.RecordAbandoned(DateTime.UtcNow);
				Logger.LogError(what + ": Outlook did not answer within " + deadline.TotalSeconds.ToString("0.#") + "s.", null);
				// The abandoned work may still fail later; its error is observed and logged then.
				_ = run.ContinueWith(t => Logger.LogError(what + ": failed after it was given up.", t.Exception),
					TaskContinuationOptions.OnlyOnFaulted);
				return false;
			}

			try
			{
				await run.ConfigureAwait(true);
			}
			catch (Exception ex)
			{
				health?.RecordFailed(ex.Message, DateTime.UtcNow);
				Logger.LogError(what + ": failed after " + watch.Elapsed.TotalSeconds.ToString("0.#") + "s.", ex);
				return false;
			}

			health?.RecordCompleted(watch.Elapsed, DateTime.UtcNow);
			return true;
		}
	}
}
