using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace MyPA
{
    /// <summary>
    /// The target date panel shown in an <see cref="AnchoredPopup"/>, one for each window, handing
    /// the guest's choice to whoever asked for it to be shown.
    /// </summary>
    public sealed class TargetDatePopup
    {
        private readonly AnchoredPopup _host;
        private System.Action<TargetDateResult> _apply;

        /// <summary>
        /// The same panel, over the same window, every time it is opened.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, TargetDatePopup> ByWindow = new ConditionalWeakTable<Window, TargetDatePopup>();

        private TargetDatePopup(Window owner)
        {
            Panel = new TargetDatePanel();
            _host = AnchoredPopup.For(owner, Panel);
            Panel.Chosen += (s, result) =>
            {
                // The callback is read before Close, because closing runs the host's closed
                // action, which clears _apply; read after, the choice would be lost.
                var apply = _apply;
                Close();
                apply?.Invoke(result);
            };
            Panel.Cancelled += (s, e) => Close();
        }

        /// <summary>
        /// The window's own picker, made on first use. No window, no popup.
        /// </summary>
        public static TargetDatePopup For(Window window)
        {
            // The table holds the window weakly, so a closed window's picker can be collected with
            // it.
            return window == null ? null : ByWindow.GetValue(window, w => new TargetDatePopup(w));
        }

        public TargetDatePanel Panel { get; }
        public Popup Popup => _host.Popup;
        public bool IsOpen => _host.IsOpen;

        /// <summary>
        /// Shows the panel for a request at the anchor; the choice is handed to
        /// <paramref name="apply"/> unless the popup is closed first.
        /// </summary>
        public bool Show(FrameworkElement anchor, TargetDateRequest request, System.Action<TargetDateResult> apply, PopupPlacement placement = PopupPlacement.Below)
        {
            if (request == null || apply == null)
                return false;
            Panel.Show(request);
            // The closed action clears _apply, so a popup closed by a click away, a second press
            // or a moved window never hands on a choice.
            if (!_host.Show(anchor, Panel, () => _apply = null, placement))
                return false;
            // Set only after the host has opened: a refused open leaves no callback waiting.
            _apply = apply;
            return true;
        }

        public void Close()
        {
            if (IsOpen)
                _host.Close();
        }
    }
}
