using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace MyPA
{
    /// <summary>
    /// One duration popup per window, created on first use. It hosts the time needed, time
    /// left, time spent and completion panels.
    /// </summary>
    public sealed class DurationPopup
    {
        /// <summary>
        /// Keys are held weakly, so a closed window and its popup can be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, DurationPopup> ByWindow =
            new ConditionalWeakTable<Window, DurationPopup>();

        private readonly Window _owner;

        private AnchoredPopup _open;
        private TimeNeededPanel _needed;
        private TimeLeftPanel _left;
        private TimeSpentPanel _spent;
        private CompletionPanel _completion;

        private Action<int> _applyMinutes;
        private Action<CompletionResult> _applyCompletion;

        private DurationPopup(Window owner) => _owner = owner;

        /// <summary>The window's popup, created on first use.</summary>
        public static DurationPopup For(Window window) =>
            window == null
                ? null
                : ByWindow.GetValue(window, w => new DurationPopup(w));

        public Popup Popup => _open?.Popup;
        public bool IsOpen => _open?.IsOpen ?? false;

        // Each panel is created at first ask and kept.
        public TimeNeededPanel Needed
        {
            get
            {
                if (_needed != null) return _needed;

                _needed = new TimeNeededPanel();
                _needed.Chosen += Apply;
                _needed.Cancelled += (_, __) => Close();
                return _needed;
            }
        }

        public TimeLeftPanel Left
        {
            get
            {
                if (_left != null) return _left;

                _left = new TimeLeftPanel();
                _left.Chosen += Apply;
                _left.Cancelled += (_, __) => Close();
                return _left;
            }
        }

        public TimeSpentPanel Spent
        {
            get
            {
                if (_spent != null) return _spent;

                _spent = new TimeSpentPanel();
                _spent.Chosen += Apply;
                _spent.Cancelled += (_, __) => Close();
                return _spent;
            }
        }

        /// <summary>The completion panel, in its full-size form.</summary>
        public CompletionPanel Completion
        {
            get
            {
                if (_completion != null) return _completion;

                _completion = new CompletionPanel(compact: false);
                // The callback is read before Close, because closing clears it; it is then run
                // with the popup already shut.
                _completion.Chosen += result =>
                {
                    var apply = _applyCompletion;
                    Close();
                    apply?.Invoke(result);
                };
                _completion.Cancelled += (_, __) => Close();

                return _completion;
            }
        }

        /// <summary>
        /// Opens the time-needed panel at its anchor, below it by default. False when the
        /// request or callback is missing, the panel could not be filled, or nothing opened.
        /// </summary>
        public bool ShowNeeded(
            FrameworkElement anchor,
            TimeNeededRequest request,
            Action<int> apply,
            PopupPlacement placement = PopupPlacement.Below)
        {
            // Without a request or a callback nothing opens and false is returned.
            if (request == null || apply == null) return false;

            PopupTrace.Write(
                $"Time needed asked for, target {request.Target?.ToString("yyyy-MM-dd") ?? "none"}, "
                + $"{request.Minutes} min, {request.Hours?.Count ?? 0} hours array(s)");

            try
            {
                Needed.Show(request);
            }
            catch (Exception error)
            {
                // One corrupt task must not take the app down — the popup just doesn't open.
                PopupTrace.Write("  Time needed could not be filled: " + error);
                Logger.LogError("Could not fill the Time needed panel.", error);
                return false;
            }

            // The callback is kept only once the popup has actually opened.
            return Open(anchor, _needed, () => _applyMinutes = apply, placement: placement);
        }

        public bool ShowLeft(
            FrameworkElement anchor,
            TimeLeftRequest request,
            Action<int> apply,
            PopupPlacement placement = PopupPlacement.Below)
        {
            if (request == null || apply == null) return false;

            Left.Show(request);
            return Open(anchor, _left, () => _applyMinutes = apply, placement: placement);
        }

        public bool ShowSpent(FrameworkElement anchor, TimeSpentRequest request, Action<int> apply)
        {
            if (request == null || apply == null) return false;

            Spent.Show(request);
            return Open(anchor, _spent, () => _applyMinutes = apply);
        }

        /// <summary>
        /// The completion panel below its anchor. `closed` fires when the popup shuts for any
        /// reason so the caller can restore its own state.
        /// </summary>
        public bool ShowCompletion(
            FrameworkElement anchor,
            CompletionRequest request,
            Action<CompletionResult> apply,
            Action closed = null)
        {
            if (request == null || apply == null) return false;

            Completion.Show(request);
            return Open(anchor, _completion,
                () => _applyCompletion = apply, closed: closed, placement: PopupPlacement.Below);
        }

        public void Close()
        {
            // Close through the wrapper, not the Popup — a panel's Cancelled routes through here.
            if (IsOpen) _open.Close();
        }

        private bool Open(FrameworkElement anchor, FrameworkElement panel, Action keep, Action closed = null,
            PopupPlacement placement = PopupPlacement.Below)
        {
            var open = AnchoredPopup.For(_owner, panel);
            if (open == null) return false;

            // When the popup shuts for any reason both callbacks are dropped, so a late commit
            // cannot reach a stale caller.
            if (!open.Show(anchor, panel, () =>
            {
                _applyMinutes = null;
                _applyCompletion = null;
                closed?.Invoke();
            }, placement))
            {
                return false;
            }

            // The current popup and its callback change only after a successful show; a failed
            // open leaves the previous ones in place.
            _open = open;
            keep();
            return true;
        }

        private void Apply(int minutes)
        {
            // Read first because Close clears it; the callback then runs with the popup already
            // shut.
            var apply = _applyMinutes;
            Close();               // clears the callback through Closed
            apply?.Invoke(minutes);
        }
    }
}
