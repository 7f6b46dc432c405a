/*
 * Reads the help address from settings and, if it parses as an absolute URI, asks the shell to
 * open it; a missing address or a failed launch is reported in a message box.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace MyPA
{
	/// <summary>Opens MyPA's help, at the address the HelpUrl setting gives, in the user's browser.</summary>
	public static class HelpWindowController
	{
		public static void Show()
		{
			string address = MyPACore.Properties.Settings.Default.HelpUrl;
			if (!Uri.TryCreate(address, UriKind.Absolute, out Uri help))
			{
				MessageBox.Show("No help address is set.", "MyPA", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			try
			{
				// UseShellExecute hands the URI to its default handler.
				Process.Start(new ProcessStartInfo(help.AbsoluteUri) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				Logger.LogError("Could not open the help.", ex);
				MessageBox.Show("Unable to open the help: " + ex.Message, "MyPA", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
	}
}
