/*
 * Runs queued work one item at a time on a background loop and merges requests by key. While a
 * keyed job is queued or running, later calls with that key only add their callback. When the job
 * ends, the key is cleared and every gathered callback is posted to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace MyPA.Mail
{
  internal static class OutlookWorkQueue
  {
    private static readonly object Gate = new object();
    private static readonly Dictionary<string, List<Action>> Waiting =
      new Dictionary<string, List<Action>>(StringComparer.Ordinal);
    private static readonly Queue<Action> Pending = new Queue<Action>();
    /// <summary>
    /// True while a Drain loop owns the queue; it is set and cleared only under Gate, so at most
    /// one loop runs.
    /// </summary>
    private static bool _draining;

    public static void Run(string key, Action work, Action onDone, Dispatcher dispatcher)
    {
      if (string.IsNullOrEmpty(key) || work == null || onDone == null || dispatcher == null) return;
      lock (Gate)
      {
        List<Action> tell;
        // The earlier call's work and dispatcher are kept; only this callback joins them.
        if (Waiting.TryGetValue(key, out tell)) { tell.Add(onDone); return; }
        Waiting[key] = new List<Action> { onDone };
        Pending.Enqueue(delegate
        {
          try { work(); }
          catch (Exception ex) { Logger.LogError("A background Outlook read failed (" + key + ").", ex); }
          List<Action> due;
          lock (Gate)
          {
            // The key is removed only after work finishes, so calls that arrive during the run
            // share this result.
            Waiting.TryGetValue(key, out due);
            Waiting.Remove(key);
          }
          if (due != null && !dispatcher.HasShutdownStarted)
            dispatcher.BeginInvoke((Action)delegate
            {
              foreach (Action onto in due)
              {
                try { onto(); }
                catch (Exception ex) { Logger.LogError("A window could not take what was read for it.", ex); }
              }
            }, DispatcherPriority.Background);
        });
        if (_draining) return;
        _draining = true;
      }
      System.Threading.Tasks.Task.Run(delegate { Drain(); });
    }

    private static void Drain()
    {
      for (;;)
      {
        Action next;
        lock (Gate)
        {
          // Clearing the flag in the same lock as the empty check means Run cannot enqueue work
          // that no loop will pick up.
          if (Pending.Count == 0) { _draining = false; return; }
          next = Pending.Dequeue();
        }
        try { next(); }
        catch (Exception ex) { Logger.LogError("A background Outlook read failed.", ex); }
      }
    }
  }
}
