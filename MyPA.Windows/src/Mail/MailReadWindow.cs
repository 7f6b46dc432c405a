using System;
using System.Windows;

namespace MyPA.Mail
{
	/// <summary>
	/// One message in a window of its own: the reading pane, popped out of the list it was read
	/// in. Replies and the original go to Outlook through the pane itself.
	/// </summary>
	internal sealed class MailReadWindow : ModernWindow
	{
		private readonly ReadingPane _pane = new ReadingPane { UsesBrowser = true };

		private MailReadWindow()
		{
			Width = 860;
			Height = 760;
			ShowInTaskbar = true;
			Content = _pane;
		}

		/// <summary>Opens the message, showing its header at once and its body once read.</summary>
		/// <param name="mailbox">The store the message is in.</param>
		/// <param name="owner">Who the message is from, as the list shows it.</param>
		public static MailReadWindow Open(Window parent, string entryId, string mailbox, string owner, string fromAddress,
			string subject, DateTime received, string preview)
		{
			if (string.IsNullOrEmpty(entryId)) return null;
			var window = new MailReadWindow { Title = string.IsNullOrWhiteSpace(subject) ? "MyPA - Email" : subject };
			if (parent != null && parent.IsVisible)
			{
				window.Owner = parent;
				window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			window._pane.ShowMessage(entryId, mailbox, owner, fromAddress, subject, received, preview, false);
			window.Show();
			return window;
		}
	}
}
