using System;
using System.Windows;
using System.Windows.Controls;

namespace MyPA.Contacts
{
	/// <summary>
	/// The open person's associates, edited as chips in a panel of its own
	/// that passes on the editor's requests to close and its clicked names.
	/// </summary>
	public partial class AssociatedContactsPanel : UserControl
	{
		public AssociatedContactsPanel()
		{
			InitializeComponent();
			// Re-raised with the panel as sender, so listeners need not know the editor.
			Editor.CloseRequested += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);
			Editor.PersonClicked += (s, key) => PersonClicked?.Invoke(this, key);

			// Nothing inside the panel has the keys when it opens, so the
			// editor's query box takes them once the panel is up.
			Loaded += (s, e) => Dispatcher.BeginInvoke(
				(Action)Editor.FocusQuery, System.Windows.Threading.DispatcherPriority.Input);
		}

		/// <summary>
		/// The Close button and Escape in the editor raise the same event.
		/// </summary>
		private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// Raised with the key of the person whose name was clicked in the editor.
		/// </summary>
		public event EventHandler<string> PersonClicked;

		/// <summary>Raised when the panel asked to be closed.</summary>
		public event EventHandler CloseRequested;
	}
}
