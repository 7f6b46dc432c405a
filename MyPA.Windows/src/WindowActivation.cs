using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MyPA
{
	/// <summary>Windows that show themselves without taking the focus from what the user is typing in.</summary>
	internal static class WindowActivation
	{
		private const int GwlExStyle = -20;
		private const int WsExNoActivate = 0x08000000;

		[DllImport("user32.dll", EntryPoint = "GetWindowLong")]
		private static extern int GetWindowLong32(IntPtr hwnd, int index);

		[DllImport("user32.dll", EntryPoint = "SetWindowLong")]
		private static extern int SetWindowLong32(IntPtr hwnd, int index, int value);

		/// <summary>
		/// Shown without activating, and never activated by a click: WS_EX_NOACTIVATE once the
		/// window has its handle.
		/// </summary>
		public static void MakeNonActivating(Window window)
		{
			if (window == null) return;
			window.ShowActivated = false;
			void Apply()
			{
				IntPtr hwnd = new WindowInteropHelper(window).Handle;
				if (hwnd == IntPtr.Zero) return;
				SetWindowLong32(hwnd, GwlExStyle, GetWindowLong32(hwnd, GwlExStyle) | WsExNoActivate);
			}
			if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Apply();
			else window.SourceInitialized += (s, e) => Apply();
		}
	}
}
