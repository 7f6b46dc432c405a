using System;
using System.Windows;
using System.Windows.Interop;

namespace MyPA
{
	/// <summary>
	/// Makes WPF windows render at the screen's actual scale factor.
	/// </summary>
	public static class DpiSetup
	{
		/// <summary>
		/// Lets WPF scale for per-monitor DPI changes. Must run before any WPF
		/// window is created.
		/// </summary>
		public static void EnablePerMonitorScaling()
		{
			// False means WPF does scale for DPI changes. The switch must be set before WPF reads
			// it, hence the order.
			AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
		}

		/// <summary>
		/// Sets this thread's DPI awareness to per-monitor (v2). Windows builds that
		/// don't have the call are left as they are.
		/// </summary>
		public static void MakeThreadPerMonitorAware()
		{
			// Windows builds without this export throw EntryPointNotFoundException, which leaves
			// the thread unchanged.
			try { SetThreadDpiAwarenessContext(PerMonitorAwareV2); }
			catch (EntryPointNotFoundException) { }
		}

		/// <summary>Sets this thread's DPI awareness to system-aware.</summary>
		public static void MakeThreadSystemAware()
		{
			try { SetThreadDpiAwarenessContext(SystemAware); }
			catch (EntryPointNotFoundException) { }
		}

		/// <summary>Sets the calling thread's DPI awareness context and returns the previous one.</summary>
		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext")]
		private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

		/// <summary>
		/// The pseudo-handles Windows defines for per-monitor v2 and system-aware contexts.
		/// </summary>
		private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);
		private static readonly IntPtr SystemAware = new IntPtr(-2);

		/// <summary>
		/// Creates a window's native handle with this thread in per-monitor DPI
		/// awareness, then restores the thread's previous awareness. Does nothing
		/// if the window is null or already has a handle. Call it before the
		/// window is shown.
		/// </summary>
		public static void CreateHandlePerMonitor(Window window)
		{
			if (window == null) return;
			var helper = new WindowInteropHelper(window);
			// A window's DPI mode is fixed when its handle is made, so an existing handle can't be
			// changed here.
			if (helper.Handle != IntPtr.Zero) return;

			var previous = IntPtr.Zero;
			// previous stays zero when the call is unavailable or fails. Nothing is restored then.
			try { previous = SetThreadDpiAwarenessContext(PerMonitorAwareV2); }
			catch (EntryPointNotFoundException) { }

			try { helper.EnsureHandle(); }
			finally
			{
				// Restored in finally, so the thread gets its old awareness back even if
				// EnsureHandle throws.
				if (previous != IntPtr.Zero)
					try { SetThreadDpiAwarenessContext(previous); }
					catch (EntryPointNotFoundException) { }
			}
		}
	}
}
