using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MyPA.Mail
{
	/// <summary>
	/// A message as the reading pane shows it: its pieces and the reader's
	/// reading of them, taken on the worker that fetched the message so nothing
	/// on the screen waits for either.
	/// </summary>
	internal sealed class LoadedMessage
	{
		public LoadedMessage(MyPA.Mail.Reader.MessageContent content, MyPA.Mail.Reader.ReaderDocument document)
		{
			Content = content;
			Document = document ?? MyPA.Mail.Reader.ReaderDocument.Empty;
		}

		public MyPA.Mail.Reader.MessageContent Content { get; }

		public MyPA.Mail.Reader.ReaderDocument Document { get; }
	}

	/// <summary>
	/// Reads messages for the reading pane, a little ahead of the list, so a
	/// message is met being read rather than waiting upon this finding it.
	/// </summary>
	/// <remarks>
	/// <para>
	/// One worker: the message the pane wants is read before one read ahead,
	/// and a finished read is delivered only while it is still the latest one
	/// asked for.
	/// </para>
	/// <para>
	/// A read the pane has moved on from is cancelled; whatever was finished
	/// is still kept.
	/// </para>
	/// </remarks>
	internal sealed class MessageLoader
	{
		/// <summary>A finished message is kept, so coming back to one is not reading it again - but kept only a little, because each is a page of HTML and a reading of it.</summary>
		private const int Capacity = 48;

		/// <summary>The limit on each piece of Outlook work a read does.</summary>
		private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(20);

		private readonly object _gate = new object();
		private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, LoadedMessage>>> _kept =
			new Dictionary<string, LinkedListNode<KeyValuePair<string, LoadedMessage>>>(StringComparer.OrdinalIgnoreCase);
		private readonly LinkedList<KeyValuePair<string, LoadedMessage>> _recent =
			new LinkedList<KeyValuePair<string, LoadedMessage>>();

		/// <remarks>
		/// The message the pane wants goes before the one read ahead.
		/// </remarks>
		private Request _wanted;
		private Request _ahead;

		private Request _running;
		private CancellationTokenSource _runningCancel;
		private bool _working;
		/// <summary>
		/// Every Ask, MovedTo and Withdraw raises this; a finished read delivers only if its Number
		/// still equals it. Read-ahead requests keep Number 0 and no Deliver, so they never
		/// deliver.
		/// </summary>
		private long _latest;

		/// <summary>What was read for a message, if it still is.</summary>
		/// <param name="entryId">The message.</param>
		/// <param name="message">What was read.</param>
		/// <returns>Whether it had been - and touching it keeps it against reading out.</returns>
		public bool TryGet(string entryId, out LoadedMessage message)
		{
			message = null;
			if (string.IsNullOrEmpty(entryId)) return false;

			lock (_gate)
			{
				if (!_kept.TryGetValue(entryId, out var entry)) return false;
				_recent.Remove(entry);
				_recent.AddFirst(entry);
				message = entry.Value.Value;
				return true;
			}
		}

		/// <summary>
		/// Asks for a message the reading pane is now to show, delivered back
		/// upon the dispatcher. The next one to be asked is the one read, so an
		/// arrow can be held down and nothing waits behind reads of the messages
		/// that have been passed.
		/// </summary>
		/// <param name="entryId">The message.</param>
		/// <param name="storeId">Its folder.</param>
		/// <param name="deliver">Upon the dispatcher: the message, or null if it could not be read. One call apiece at the most - none at all for one this has since moved on from.</param>
		/// <param name="dispatcher">Where deliver runs.</param>
		public void Ask(string entryId, string storeId, Action<LoadedMessage> deliver, Dispatcher dispatcher)
		{
			if (string.IsNullOrEmpty(entryId) || deliver == null || dispatcher == null) return;

			lock (_gate)
			{
				// Replacing _wanted drops an earlier ask not yet started; its deliver is never
				// called.
				_wanted = new Request{EntryId = entryId, StoreId = storeId, Number = ++_latest, Deliver = deliver, Dispatcher = dispatcher};

				// A read of any other message is no longer what matters, so it
				// is cancelled; a read of this one goes on.
				if (_running != null && !string.Equals(_running.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
				{
					_runningCancel?.Cancel();
				}
				StartLocked();
			}
		}

		/// <summary>
		/// The pane has moved on from what was being read, so its answer is no
		/// longer asked for - whether by navigating it or by clearing the
		/// selection.
		/// </summary>
		/// <param name="entryId">The message moved to, or null for none.</param>
		public void MovedTo(string entryId)
		{
			lock (_gate)
			{
				_latest++;
				_wanted = null;

				// string.Equals with null is false, so MovedTo(null) cancels any running read, a
				// read ahead included.
				if (_running != null && !string.Equals(_running.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
				{
					_runningCancel?.Cancel();
				}
			}
		}

		/// <summary>
		/// An answer that is no longer being asked for, whether or not it has
		/// come - so a slow one cannot fill the screen with what the user has
		/// turned away from.
		/// </summary>
		public void Withdraw()
		{
			lock (_gate)
			{
				_latest++;
				_wanted = null;
				_ahead = null;
				_runningCancel?.Cancel();
			}
		}

		/// <summary>
		/// Reads a message nothing is showing yet, so that opening it later
		/// needs no reading at all.
		/// </summary>
		public void ReadAhead(string entryId, string storeId)
		{
			if (string.IsNullOrEmpty(entryId)) return;

			lock (_gate)
			{
				// A message already kept is not read ahead; a newer read ahead replaces one not
				// yet started.
				if (_kept.ContainsKey(entryId)) return;
				_ahead = new Request{EntryId = entryId, StoreId = storeId};
				StartLocked();
			}
		}

		/// <summary>Empties what was read, since what it means is no longer trusted - a new mailbox, say, or a changed setting.</summary>
		public void Clear()
		{
			lock (_gate)
			{
				_kept.Clear();
				_recent.Clear();
			}
		}

		private void StartLocked()
		{
			// At most one worker: _working is set and cleared only under the lock.
			if (_working) return;
			_working = true;

			Task.Run(() => Work());
		}

		private void Work()
		{
			while (true)
			{
				Request request;
				CancellationTokenSource cancel;

				lock (_gate)
				{
					// The wanted message always goes before the one read ahead.
					request = _wanted ?? _ahead;
					if (request == null)
					{
						_working = false;
						_running = null;
						return;
					}

					if (request == _wanted) _wanted = null; else _ahead = null;

					// A fresh source per request, so cancelling one read never cancels the next.
					cancel = new CancellationTokenSource();
					_running = request;
					_runningCancel = cancel;
				}

				LoadedMessage message = null;
				var watch = Stopwatch.StartNew();
				try
				{
					// A message already read is not read again.
					if (!TryGet(request.EntryId, out message)) message = Load(request, cancel.Token);
				}
				catch (OperationCanceledException)
				{
					Logger.LogInfo($"Reading pane: gave up a read {watch.Elapsed.TotalMilliseconds:0.0} ms in, for a message the user had moved on from.");
				}
				catch (Exception e) { Logger.LogError("The reading pane could not read a message.", e); }

				bool wanted;
				lock (_gate)
				{
					// Kept even when no longer wanted, so a read finished after the pane moved on
					// still saves a later one.
					if (message != null) KeepLocked(request.EntryId, message);
					_running = null;
					_runningCancel = null;
					wanted = request.Deliver != null && request.Number == _latest;
				}
				// Disposed only after _runningCancel was cleared under the lock, so Ask or MovedTo
				// cannot cancel a disposed source.
				cancel.Dispose();

				if (wanted && !request.Dispatcher.HasShutdownStarted)
				{
					var deliver = request.Deliver;
					var result = message;
					// The result is null when the read failed or was given up.
					request.Dispatcher.BeginInvoke((Action)(() =>
					{
						// Caught so a failing handler cannot stop the dispatcher.
						try { deliver(result); }
						catch (Exception e) { Logger.LogError("The reading pane could not show a message it had read.", e); }
					}), DispatcherPriority.Input);
				}
			}
		}

		/// <summary>Fetches one message through Outlook and parses it on the worker.</summary>
		private static LoadedMessage Load(Request request, CancellationToken cancel)
		{
			var planner = Planner.Singleton;
			if (planner == null) return null;

			cancel.ThrowIfCancellationRequested();

			var read = Stopwatch.StartNew();
			MyPA.Mail.Reader.MessageContent content = null;
			OutlookWork.RunAsync(ReplanCoordinator.Health, Planning.OutlookWorkKind.Foreground, Deadline,
				() => content = planner.ReadMessageContent(request.EntryId, request.StoreId, cancel),
				"Reading a message for the reading pane").GetAwaiter().GetResult();
			var fetched = read.Elapsed.TotalMilliseconds;
			// A cancel during the fetch surfaces here as OperationCanceledException, caught in
			// Work.
			cancel.ThrowIfCancellationRequested();
			if (content == null) return null;

			// Parsing touches nothing of Outlook's, so it stays on the worker.
			read.Restart();
			// Counted in characters before the text is cleared: 40,960 characters log as "40 KB".
			var size = (content.Html ?? content.Text ?? string.Empty).Length;
			MyPA.Mail.Reader.ReaderDocument document =
				content.Meeting != null ? MyPA.Mail.Reader.EmailReader.FromMeetingText(content.Text, cancel) :
				!string.IsNullOrWhiteSpace(content.Html) ? MyPA.Mail.Reader.EmailReader.FromHtml(content.Html, cancel) :
				MyPA.Mail.Reader.EmailReader.FromPlainText(content.Text, cancel);

			// A message whose HTML holds nothing to read is parsed from its
			// plain text instead.
			var withText = false;
			if (document.IsEmpty && !string.IsNullOrWhiteSpace(content.Html))
			{
				string text = null;
				OutlookWork.RunAsync(ReplanCoordinator.Health, Planning.OutlookWorkKind.Foreground, Deadline,
					() => text = planner.ReadMessageText(request.EntryId, request.StoreId),
					"Reading a message's text for the reading pane").GetAwaiter().GetResult();
				cancel.ThrowIfCancellationRequested();
				if (!string.IsNullOrWhiteSpace(text))
				{
					document = MyPA.Mail.Reader.EmailReader.FromPlainText(text, cancel, true);
					withText = true;
				}
			}
			var parsed = read.Elapsed.TotalMilliseconds;

			// Cleared so the kept content does not hold the raw page; the parsed document is what
			// is shown.
			content.Html = null;
			content.Text = null;

			Logger.LogInfo($"Reading pane: {size / 1024.0:0.#} KB read in {fetched:0.0} ms and parsed in {parsed:0.0} ms: " +
				$"{document.Body.Count} block(s), {document.Signature.Count} of signature, " +
				$"{document.Earlier.Count} from {document.EarlierMessages} earlier message(s), " +
				$"{document.Links.Count} link(s) set aside, {document.Footer.Count} of small print, " +
				$"{content.Attachments.Count} attachment(s)." + (withText ? " Its HTML held nothing to read; this is from its text." : string.Empty));

			return new LoadedMessage(content, document);
		}

		private void KeepLocked(string entryId, LoadedMessage message)
		{
			// Keeping a message again replaces its old node rather than adding a second.
			if (_kept.TryGetValue(entryId, out var old))
			{
				_recent.Remove(old);
				_kept.Remove(entryId);
			}

			var node = _recent.AddFirst(new KeyValuePair<string, LoadedMessage>(entryId, message));
			_kept[entryId] = node;

			// With Capacity 48, the 49th message evicts the one touched least recently.
			while (_recent.Count > Capacity)
			{
				var last = _recent.Last;
				_recent.RemoveLast();
				_kept.Remove(last.Value.Key);
			}
		}

		private sealed class Request
		{
			public string EntryId;
			public string StoreId;
			public long Number;
			public Action<LoadedMessage> Deliver;
			public Dispatcher Dispatcher;
		}
	}
}
