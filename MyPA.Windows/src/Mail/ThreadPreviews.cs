using System;
using System.Collections.Generic;
using System.Windows.Threading;
using MyPA.Planning;

namespace MyPA.Mail
{
	// The messages of each task's email thread, read from Outlook on its work queue and kept by task
	// id, so that a preview can be shown again without going back to Outlook.
	internal static class ThreadPreviews
	{
		// How many messages have their snippet filled in when a thread is first read.
		public const int InitialSnippets = 10;

		/// <summary>
		/// Answers only from what has been read already and never goes to Outlook; when it returns
		/// false the messages are an empty list rather than null.
		/// </summary>
		public static bool TryGetKnown(string taskId, out IReadOnlyList<ConversationMessage> messages)
		{
			messages = Array.Empty<ConversationMessage>();

			if (string.IsNullOrEmpty(taskId))
				return false;

			lock (Gate)
			{
				if (!ByTaskId.TryGetValue(taskId, out var known))
					return false;

				messages = known;
				return true;
			}
		}

		public static bool Load(string id, Func<Planner, IReadOnlyList<ConversationMessage>> read, Action onLoaded)
		{
			if (string.IsNullOrEmpty(id) || read == null || onLoaded == null)
				return false;

			// Taken on the caller's thread so that onLoaded runs back there, which is why Load
			// should be called from the UI thread.
			var dispatcher = Dispatcher.CurrentDispatcher;

			OutlookWorkQueue.Run("thread:" + id, () =>
			{
				var planner = Planner.Singleton;

				if (planner == null)
					return;

				var messages = read(planner) ?? Array.Empty<ConversationMessage>();

				// Only the first ten messages get a snippet here, which keeps the first read
				// short; LoadMoreSnippets fills in the rest later.
				planner.FillConversationSnippets(messages, InitialSnippets);

				// The thread is stored only after its snippets are filled, so TryGetKnown never
				// hands out a thread midway through being read.
				lock (Gate)
					ByTaskId[id] = messages;
			}, onLoaded, dispatcher);

			return true;
		}

		public static bool Load(OutlookTask task, Action onLoaded)
		{
			if (task == null || string.IsNullOrEmpty(task.Id))
				return false;

			// A task Outlook has not finished creating has no conversation to read yet.
			if (!task.HasLinkedEmails && OutlookDrain.IsProvisional(task.Id))
				return false;

			// A thread with linked emails is read from at most two hundred of them.
			return Load(task.Id, planner => task.HasLinkedEmails ? planner.ReadLinkedEmails(task, 200) : planner.ReadConversation(task), onLoaded);
		}

		// Fills in the snippets of a thread already read, up to the given number of messages.
		public static void LoadMoreSnippets(string id, int limit, Action onLoaded)
		{
			if (string.IsNullOrEmpty(id) || onLoaded == null)
				return;

			var dispatcher = Dispatcher.CurrentDispatcher;

			OutlookWorkQueue.Run("thread-snippets:" + id, () =>
			{
				IReadOnlyList<ConversationMessage> messages;

				lock (Gate)
				{
					// A thread that has been forgotten, or never read, is left alone here.
					if (!ByTaskId.TryGetValue(id, out messages))
						return;
				}

				var planner = Planner.Singleton;

				if (planner == null)
					return;

				// The messages are filled in outside the lock, so the list a caller got from
				// TryGetKnown can change while it is in use.
				planner.FillConversationSnippets(messages, limit);
			}, onLoaded, dispatcher);
		}

		public static void Forget(string taskId)
		{
			if (string.IsNullOrEmpty(taskId))
				return;

			lock (Gate)
				ByTaskId.Remove(taskId);
		}

		private static readonly object Gate = new object();

		private static readonly Dictionary<string, IReadOnlyList<ConversationMessage>> ByTaskId = new Dictionary<string, IReadOnlyList<ConversationMessage>>(StringComparer.OrdinalIgnoreCase);
	}
}
