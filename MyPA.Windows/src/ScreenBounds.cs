using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace MyPA
{
	/// <summary>
	/// Where on which screen MyPA's windows go: the screen Outlook's own window is on, not
	/// whichever screen Windows would pick, in the window's own units.
	/// </summary>
	internal static class ScreenBounds
	{
		/// <summary>The screen Outlook's main window is on; the primary screen when there is none.</summary>
		private static Screen OutlookScreen()
		{
			try
			{
				IntPtr outlook = Process.GetCurrentProcess().MainWindowHandle;
				if (outlook != IntPtr.Zero) return Screen.FromHandle(outlook);
			}
			catch (InvalidOperationException)
			{
			}
			return Screen.PrimaryScreen;
		}

		/// <summary>A work area in device pixels, in the window's device-independent units.</summary>
		private static Rect ToUnits(Window window, System.Drawing.Rectangle area)
		{
			double x = 1, y = 1;
			if (window != null)
			{
				DpiScale dpi = VisualTreeHelper.GetDpi(window);
				x = dpi.DpiScaleX;
				y = dpi.DpiScaleY;
			}
			return new Rect(area.Left / x, area.Top / y, area.Width / x, area.Height / y);
		}

		/// <summary>The work area of Outlook's screen, less the taskbar.</summary>
		public static Rect OutlookWorkArea(Window window) => ToUnits(window, OutlookScreen().WorkingArea);

		/// <summary>The work area of the screen holding the given point, in screen pixels; Outlook's without one.</summary>
		public static Rect WorkAreaFor(Window window, Point? screenPoint) =>
			screenPoint is Point at
				? ToUnits(window, Screen.FromPoint(new System.Drawing.Point((int)at.X, (int)at.Y)).WorkingArea)
				: OutlookWorkArea(window);

		/// <summary>Opens the window centred on Outlook's screen.</summary>
		public static void StartOnOutlookScreen(Window window)
		{
			if (window == null) return;
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.SourceInitialized += (s, e) => CentreOn(window, OutlookWorkArea(window));
		}

		/// <summary>Brings a window that lies off Outlook's screen back onto it, centred.</summary>
		public static void MoveToOutlookScreen(Window window)
		{
			if (window == null) return;
			Rect area = OutlookWorkArea(window);
			var centre = new Point(window.Left + window.ActualWidth / 2, window.Top + window.ActualHeight / 2);
			if (!area.Contains(centre)) CentreOn(window, area);
		}

		private static void CentreOn(Window window, Rect area)
		{
			double width = window.ActualWidth > 0 ? window.ActualWidth : double.IsNaN(window.Width) ? 0 : window.Width;
			double height = window.ActualHeight > 0 ? window.ActualHeight : double.IsNaN(window.Height) ? 0 : window.Height;
			window.Left = area.Left + Math.Max(0, (area.Width - width) / 2);
			window.Top = area.Top + Math.Max(0, (area.Height - height) / 2);
		}
	}
}
