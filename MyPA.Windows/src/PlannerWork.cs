using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MyPA
{
	/// <summary>
	/// Runs planner maintenance off the window's thread, and leaves a line in
	/// the log that says how long it took, and whether it was slow.
	/// </summary>
	internal static class PlannerWork
	{
		/// <summary>Longer than this and the run is logged as slow.</summary>
		public static TimeSpan SlowReplan { get; set; } = TimeSpan.FromMinutes(1);

		/// <summary>
		/// Runs the work without blocking the caller, and logs how long it took.
		/// Null work is not an error; it simply returns false.
		/// </summary>
		public static async Task<bool> RunAsync(Action work, string what)
		{
			if (work == null) return false;

			var watch = Stopwatch.StartNew();
			try
			{
				// Resumes on the caller's context, so logging and the result happen there.
				await Task.Run(work).ConfigureAwait(true);
			}
			catch (Exception ex)
			{
				// A failure is logged with its elapsed time and returned as false, never rethrown.
				watch.Stop();
				Logger.LogError(what + ": failed after "
					+ watch.Elapsed.TotalSeconds.ToString("0.#") + "s.", ex);
				return false;
			}
			watch.Stop();

			// The limit is inclusive, so exactly one minute counts as slow. Times print as "0.#",
			// so 61.25 s shows as "61.3".
			if (watch.Elapsed >= SlowReplan)
				Logger.LogError(what + ": took " + watch.Elapsed.TotalSeconds.ToString("0.#") + "s. "
					+ "That is the planner being slow, not Outlook - the store answers most of a "
					+ "replan. Worth a look at what it was planning.", null);
			else
				Logger.LogInfo(what + ": " + watch.Elapsed.TotalSeconds.ToString("0.#") + "s.");

			return true;
		}
	}
}
