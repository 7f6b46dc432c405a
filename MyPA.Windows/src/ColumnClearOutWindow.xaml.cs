using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MyPA.Board;

namespace MyPA
{
	/// <summary>
	/// Previews a column clear-out by cut-off date before running it.
	/// </summary>
	public partial class ColumnClearOutWindow : ModernWindow
	{
		private readonly IReadOnlyList<OutlookTask> _candidates;
		private readonly string _columnName;
		private readonly bool _byCompletion;
		/// <summary>
		/// MailClearFlagOption is checked in XAML and the picker is set in the constructor, both
		/// before the fields are ready. Handlers return until this is set.
		/// </summary>
		private bool _built;
		/// <summary>
		/// Never null. It stays empty until the first recount with a date.
		/// </summary>
		private ClearOutSelection _selection = ClearOutSelection.Empty;

		/// <param name="candidates">Existing tasks and message follow-ups in the column.</param>
		/// <param name="byCompletion">
		/// The column is the Completed column, so the cut-off is when the work was
		/// finished rather than when it was filed.
		/// </param>
		public ColumnClearOutWindow(string columnName, IReadOnlyList<OutlookTask> candidates, bool byCompletion = false)
		{
			InitializeComponent();
			_byCompletion = byCompletion;
			CutoffLabel.Text = byCompletion ? "Completed before" : "Created before";
			_columnName = string.IsNullOrWhiteSpace(columnName) ? "this column" : columnName;
			// A null list is treated as a column with no candidates.
			_candidates = candidates ?? Array.Empty<OutlookTask>();

			IntroText.Text = "Retire old work from " + _columnName + ". This cannot be undone in Outlook.";

			// Set before _built, so the change handler returns and only the explicit recount below
			// runs.
			CutoffPicker.SelectedDate = DateTime.Today.AddYears(-1);
			_built = true;
			Recount();
		}

		/// <summary>The chosen cut-off; work created or completed before it is retired.</summary>
		public DateTime Cutoff { get; private set; }

		/// <summary>The effect on tasks after a clear-out is confirmed.</summary>
		public ClearOutTaskAction TaskAction { get; private set; }

		/// <summary>The effect on flagged messages after a clear-out is confirmed.</summary>
		public ClearOutMailAction MailAction { get; private set; }

		/// <summary>True when <see cref="MailAction"/> is <see cref="ClearOutMailAction.Clear"/> and archiving is requested.</summary>
		public bool ArchiveMessages { get; private set; }

		/// <summary>The complete set of matching work as confirmed in this dialog.</summary>
		public ClearOutSelection Selection => _selection;

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			CutoffPicker.Focus();
		}

		private void CutoffPicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			Recount();
		}

		private void MailAction_Changed(object sender, RoutedEventArgs e)
		{
			UpdateArchiveOption();
		}

		/// <summary>
		/// Archiving only applies to a plain flag removal.
		/// </summary>
		private void UpdateArchiveOption()
		{
			if (!_built) {
				return;
			}

			bool clear = MailClearFlagOption.IsChecked == true;
			ArchiveOption.IsEnabled = clear;
			ArchiveNote.Visibility = clear ? Visibility.Collapsed : Visibility.Visible;
			if (!clear) {
				ArchiveOption.IsChecked = false;
			}
		}

		/// <summary>
		/// Re-selects for the current cut-off and shows what would be affected.
		/// </summary>
		private void Recount()
		{
			if (!_built) {
				return;
			}

			// Without a date nothing is selected, which disables OK.
			_selection = CutoffPicker.SelectedDate.HasValue
				? BoardClearOut.Select(_candidates, CutoffPicker.SelectedDate.Value, _byCompletion)
				: ClearOutSelection.Empty;

			if (CutoffPicker.SelectedDate.HasValue) {
				Logger.LogVerbose(
					$"Clear-out of {_columnName} before {CutoffPicker.SelectedDate.Value:yyyy-MM-dd}: " +
					$"{_candidates.Count} candidate(s), {_selection.Tasks.Count} task(s) and {_selection.Messages.Count} message(s) selected, " +
					$"{_selection.Undated} with no usable date.");
			}

			TaskGroup.Visibility = _selection.Tasks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			MailGroup.Visibility = _selection.Messages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

			// "Mark complete" has nothing to act on when only done work could match.
			TaskCompleteOption.IsEnabled = _selection.AnyIncomplete;
			MailCompleteOption.IsEnabled = _selection.AnyIncomplete;
			// The complete options are now disabled, so the checked choice is moved off them.
			// Otherwise OK would still read a disabled option as selected.
			if (!_selection.AnyIncomplete) {
				TaskDeleteOption.IsChecked = true;
				MailClearFlagOption.IsChecked = true;
			}

			// Run explicitly because checking an option that is already checked raises no Checked
			// event.
			UpdateArchiveOption();
			CountText.Text = Describe(_selection);
			OkButton.IsEnabled = _selection.Any;
		}

		private string Describe(ClearOutSelection selection)
		{
			// Null when no candidate has a usable date.
			string oldest = selection.Oldest.HasValue
				? $"the oldest was {(_byCompletion ? "completed" : "created")} on {selection.Oldest.Value:d MMM yyyy}"
				: null;

			if (!selection.Any) {
				return oldest != null
					? "Nothing in " + _columnName + " is that old - " + oldest + "."
					: "Nothing in " + _columnName + " is that old.";
			}

			var parts = new List<string>(2);
			if (selection.Tasks.Count > 0) {
				parts.Add(Plural(selection.Tasks.Count, "task", "tasks"));
			}

			if (selection.Messages.Count > 0) {
				parts.Add(Plural(selection.Messages.Count, "flagged message", "flagged messages"));
			}

			return "In " + _columnName + ": " + string.Join(" and ", parts) + "; " + oldest + ".";
		}

		private static string Plural(int count, string one, string many)
		{
			// N0 adds group separators, giving "1,234 tasks" in a culture that uses commas.
			return count == 1 ? $"{count:N0} {one}" : $"{count:N0} {many}";
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			if (!CutoffPicker.SelectedDate.HasValue) {
				MessageBox.Show(this, "Choose a date first.", "Task Board",
					MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// Re-select at the click: a picked date can race the last recount.
			Recount();
			if (!_selection.Any) {
				// Reuses the dialog's own description, so the message matches what the user just
				// saw.
				MessageBox.Show(this, CountText.Text, "Task Board",
					MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// The time of day is dropped, so the cutoff is midnight of the chosen day.
			Cutoff = CutoffPicker.SelectedDate.Value.Date;
			// Any state other than Delete, including neither option checked, falls back to
			// MarkComplete.
			TaskAction = TaskDeleteOption.IsChecked == true
				? ClearOutTaskAction.Delete
				: ClearOutTaskAction.MarkComplete;
			MailAction = MailCompleteOption.IsChecked == true
				? ClearOutMailAction.MarkComplete
				: ClearOutMailAction.Clear;
			// Archiving is applied only with Clear, even if the box was left checked.
			ArchiveMessages = MailAction == ClearOutMailAction.Clear && ArchiveOption.IsChecked == true;

			DialogResult = true;
		}
	}
}
