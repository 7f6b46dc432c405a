using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using MyPA.Planning;

namespace MyPA.Mail
{
	/// <summary>One message in the thread, laid out for the row.</summary>
	public sealed class ThreadMessageViewModel : INotifyPropertyChanged
	{
		private readonly ConversationMessage _message;

		public ThreadMessageViewModel(ConversationMessage message, string threadSubject, bool isThisMessage, string homeFolder, DateTime now)
		{
			_message = message ?? throw new ArgumentNullException(nameof(message));
			IsThisMessage = isThisMessage;

			WhenText = ConversationText.WhenText(message.SentAt, now);

			// A draft's time is when it was last saved, not when it was sent.
			if (message.IsDraft && !string.IsNullOrEmpty(WhenText))
				WhenText = "saved " + WhenText;

			// The thread's own name is shown once, at the top; only print a subject that differs.
			SubjectText = ConversationText.IsSubjectWorthShowing(threadSubject, message.Subject) ? message.Subject : null;
			// The folder is printed only when it is not the thread's home folder, compared without
			// case.
			FolderText = !string.IsNullOrEmpty(message.FolderName)
				&& !string.Equals(message.FolderName, homeFolder, StringComparison.OrdinalIgnoreCase) ? message.FolderName : null;
		}

		public string EntryId => _message.EntryId;
		public string StoreId => _message.StoreId;
		public bool IsThisMessage { get; }

		/// <summary>Who sent it, as typed.</summary>
		public string SenderText
		{
			get
			{
				if (_message.IsDraft) return "Draft";
				if (_message.IsFromMe) return "You";
				if (!string.IsNullOrWhiteSpace(_message.SenderName)) return _message.SenderName;
				return "(unknown sender)";
			}
		}

		/// <summary>Whether this entry is still a draft.</summary>
		public bool IsDraft => _message.IsDraft;

		/// <summary>"Draft" is italic, so an unsent message is visibly not a received one.</summary>
		public FontStyle SenderStyle => _message.IsDraft ? FontStyles.Italic : FontStyles.Normal;
		public string WhenText { get; }

		/// <summary>The subject, but only when it differs from the thread's own name.</summary>
		public string SubjectText { get; }
		public string FolderText { get; }
		public string SnippetText => (_message.Snippet ?? string.Empty).Trim();
		public bool IsUnread => _message.IsUnread;
		public FontWeight SenderWeight => _message.IsUnread ? FontWeights.SemiBold : FontWeights.Normal;
		public Visibility UnreadVisibility => _message.IsUnread ? Visibility.Visible : Visibility.Collapsed;
		public Visibility AttachmentVisibility => _message.HasAttachments ? Visibility.Visible : Visibility.Collapsed;
		public Visibility FlagVisibility => _message.IsFlagged ? Visibility.Visible : Visibility.Collapsed;
		public Visibility SubjectVisibility => string.IsNullOrEmpty(SubjectText) ? Visibility.Collapsed : Visibility.Visible;
		public Visibility FolderVisibility => string.IsNullOrEmpty(FolderText) ? Visibility.Collapsed : Visibility.Visible;
		public Visibility SnippetVisibility => SnippetText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		public Visibility ThisMessageVisibility => IsThisMessage ? Visibility.Visible : Visibility.Collapsed;

		/// <summary>Whether this message has its own linked task.</summary>
		public Visibility LinkedVisibility => _message.IsLinked ? Visibility.Visible : Visibility.Collapsed;

		public string Tooltip
		{
			get
			{
				// DateTime.MinValue marks a message with no known time.
				string when = _message.SentAt == DateTime.MinValue ? "unknown" : _message.SentAt.ToString("dddd d MMMM, HH:mm");
				string folder = string.IsNullOrEmpty(_message.FolderName) ? string.Empty : "\nIn: " + _message.FolderName;
				if (_message.IsDraft)
					return "Draft - not sent\nLast saved " + when + folder + "\n\nClick to open it in Outlook.";
				return SenderText + "\n" + when + folder + "\n\nClick to open in Outlook.";
			}
		}

		/// <summary>
		/// The snippet is fetched on a second pass, after the thread is already on screen, so a
		/// message whose row rendered a moment earlier has to be told about it rather than left
		/// blank until something else changes.
		/// </summary>
		public void NotifySnippetChanged()
		{
			OnPropertyChanged(nameof(SnippetText));
			OnPropertyChanged(nameof(SnippetVisibility));
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// The set of emails behind a task or event, for the expandable preview on the TODAY card
	/// (a conversation thread, or the messages explicitly linked to one email).
	/// </summary>
	public sealed class ThreadViewModel : INotifyPropertyChanged
	{
		public const int VisibleLimit = 8;

		private readonly OutlookTask _task;
		private readonly OutlookAppointment _appointment;

		public ThreadViewModel(OutlookTask task)
		{
			_task = task ?? throw new ArgumentNullException(nameof(task));
			Messages = new ObservableCollection<ThreadMessageViewModel>();
		}

		public ThreadViewModel(OutlookAppointment appointment)
		{
			_appointment = appointment ?? throw new ArgumentNullException(nameof(appointment));
			Messages = new ObservableCollection<ThreadMessageViewModel>();
		}

		/// <summary>
		/// An appointment always shows linked emails; a task shows a thread only when the planner
		/// treats it as an email task.
		/// </summary>
		public bool IsLinkedEmails => _appointment != null || !Planner.IsEmailTask(_task);
		public string Title => _task?.Title ?? _appointment?.Title ?? string.Empty;
		public string SubjectId => _task?.Id ?? _appointment?.StoreKey;
		public OutlookAppointment Appointment => _appointment;
		public Visibility SearchOutlookVisibility => _task == null ? Visibility.Collapsed : Visibility.Visible;

		private IReadOnlyList<ConversationMessage> Read(Planner planner)
		{
			if (_appointment != null)
				return planner.ReadLinkedEmails(_appointment, 200);
			// A task with its own linked emails reads those, up to 200, instead of the
			// conversation.
			if (!_task.HasLinkedEmails)
				return planner.ReadConversation(_task);
			return planner.ReadLinkedEmails(_task, 200);
		}

		private string Noun => IsLinkedEmails ? "Emails" : "Thread";

		public OutlookTask Task => _task;
		public ObservableCollection<ThreadMessageViewModel> Messages { get; }

		private bool _isExpanded;
		public bool IsExpanded
		{
			get => _isExpanded;
			private set
			{
				if (_isExpanded == value) return;
				_isExpanded = value;
				OnPropertyChanged(nameof(IsExpanded));
				OnPropertyChanged(nameof(ExpandedVisibility));
				OnPropertyChanged(nameof(ToggleGlyph));
			}
		}

		public Visibility ExpandedVisibility => IsExpanded ? Visibility.Visible : Visibility.Collapsed;

		public string ToggleGlyph => IsExpanded ? "\uE70E" : "\uE70D";

		private bool _isLoading;
		private bool _hasLoaded;
		private bool _showingAll;
		private IReadOnlyList<ConversationMessage> _all = Array.Empty<ConversationMessage>();

		/// <summary>
		/// The noun alone until the thread has been read; then the unread count, or else the
		/// number of messages.
		/// </summary>
		public string ToggleText
		{
			get
			{
				if (!_hasLoaded) return Noun;
				// Unread wins over the total: 3 unread of 10 reads "Thread · 3 unread", none
				// unread reads "Thread · 10".
				int unread = _all.Count(m => m != null && m.IsUnread);
				if (unread > 0) return string.Format("{0} · {1} unread", Noun, unread);
				if (_all.Count > 0) return string.Format("{0} · {1}", Noun, _all.Count);
				return Noun;
			}
		}

		public string StatusText
		{
			get
			{
				if (IsLinkedEmails)
				{
					if (_isLoading && Messages.Count == 0) return "Reading the linked emails…";
					if (!_hasLoaded) return string.Empty;
					if (_all.Count == 0) return "No linked emails were found.";
					return string.Empty;
				}
				// The reading message shows only while nothing is on screen yet, so cached rows
				// are not hidden behind it.
				if (_isLoading && Messages.Count == 0) return "Reading the thread…";
				if (!_hasLoaded) return string.Empty;
				if (_all.Count == 0) return "This thread could not be read.";
				// One message is the task's own email, so a thread of one has nothing else to
				// show.
				if (_all.Count == 1) return "No other messages in this thread.";
				return string.Empty;
			}
		}

		public Visibility StatusVisibility => string.IsNullOrEmpty(StatusText) ? Visibility.Collapsed : Visibility.Visible;
		public Visibility ShowAllVisibility => !_showingAll && _all.Count > VisibleLimit ? Visibility.Visible : Visibility.Collapsed;
		public string ShowAllText => string.Format("Show all {0}", _all.Count);

		/// <summary>Expands if closed, collapses if open, and reads only when it has to.</summary>
		public void Toggle()
		{
			if (IsExpanded) { Collapse(); return; }
			IsExpanded = true;
			Ensure();
		}

		/// <summary>
		/// Opens, but never closes. The whole row leads here, so a click on it while the thread
		/// is showing lands here too, and closing it then would just be confusing.
		/// </summary>
		public void Expand()
		{
			IsExpanded = true;
			Ensure();
		}

		public void Collapse()
		{
			IsExpanded = false;
			// Collapsing drops Show all, so the next expand starts from the short list again.
			_showingAll = false;
			OnPropertyChanged(nameof(ShowAllVisibility));
		}

		/// <summary>Shows what is already known of the thread at once, and reads it if not already reading.</summary>
		public void Ensure()
		{
			// Known messages are shown before the loading check, so a second Expand while a read
			// is in flight still paints the cached thread at once.
			if (ThreadPreviews.TryGetKnown(SubjectId, out IReadOnlyList<ConversationMessage> known) && known.Count > 0)
				Accept(known);

			if (_isLoading) return;
			_isLoading = true;
			OnPropertyChanged(nameof(StatusText));
			OnPropertyChanged(nameof(StatusVisibility));

			// A task whose id is still provisional, and whose thread is read by conversation, is
			// not queued at all; it falls through to an empty result so the status settles instead
			// of spinning.
			bool queued = !(_task != null && !_task.HasLinkedEmails && OutlookDrain.IsProvisional(_task.Id))
				&& ThreadPreviews.Load(SubjectId, Read,
					() =>
					{
						_isLoading = false;
						if (ThreadPreviews.TryGetKnown(SubjectId, out IReadOnlyList<ConversationMessage> fresh))
							Accept(fresh);
						else
							Accept(Array.Empty<ConversationMessage>());
					});
			if (queued) return;

			// Nothing was queued, so the loading flag is cleared here and an empty list accepted;
			// the view then reads as loaded with no messages.
			_isLoading = false;
			Accept(Array.Empty<ConversationMessage>());
		}

		/// <summary>Adds the rest of the thread - and fetches their snippets, which were held back.</summary>
		public void ShowAll()
		{
			// Repeated clicks would otherwise rebuild and ask for the remaining snippets more than
			// once.
			if (_showingAll) return;
			_showingAll = true;
			OnPropertyChanged(nameof(ShowAllVisibility));
			Rebuild();
			ThreadPreviews.LoadMoreSnippets(
				SubjectId,
				_all.Count,
				() =>
				{
					foreach (ThreadMessageViewModel row in Messages)
						row.NotifySnippetChanged();
				});
		}

		private void Accept(IReadOnlyList<ConversationMessage> messages)
		{
			_all = messages ?? Array.Empty<ConversationMessage>();
			_hasLoaded = true;
			Rebuild();
			OnPropertyChanged(nameof(ToggleText));
			OnPropertyChanged(nameof(StatusText));
			OnPropertyChanged(nameof(StatusVisibility));
			OnPropertyChanged(nameof(ShowAllVisibility));
			OnPropertyChanged(nameof(ShowAllText));
		}

		private void Rebuild()
		{
			// The home folder is the folder of the task's own message; other rows print a folder
			// only when it differs. With linked emails no message is "this" one, so every folder
			// shows.
			string homeFolder = _all.FirstOrDefault(m => IsThisMessage(m))?.FolderName;
			DateTime now = DateTime.Now;
			// Without Show all, at most VisibleLimit rows are built: of 20 messages only 8 appear,
			// and ShowAllText reads "Show all 20".
			IReadOnlyList<ConversationMessage> shown = _showingAll
				? _all
				: _all.Take(VisibleLimit).ToList();
			// Rows are rebuilt from scratch each time, so a row's snippet notifications only reach
			// rows that exist after this rebuild.
			Messages.Clear();
			foreach (ConversationMessage m in shown)
			{
				// Null entries are skipped here, and counted out of unread, yet still counted in
				// the totals shown on the toggle and status.
				if (m == null) continue;
				Messages.Add(new ThreadMessageViewModel(m, Title, IsThisMessage(m), homeFolder, now));
			}
		}

		private bool IsThisMessage(ConversationMessage message)
			=> !IsLinkedEmails
				&& message != null && _task != null
				&& string.Equals(message.EntryId, _task.Id, StringComparison.OrdinalIgnoreCase);

		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}
