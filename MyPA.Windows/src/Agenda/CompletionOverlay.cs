/*
 * Hosts a compact CompletionPanel as this element's only visual and logical child. The panel is
 * created the first time the element is visible with an AgendaBlockItemViewModel data context
 * whose completion is open. Every data context or visibility change that meets those conditions
 * shows the panel a new request built from the current time and moves focus to it. A choice from
 * the panel is handed to the current model before Saved is raised, and a cancel is passed on as
 * Cancelled.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace MyPA.Agenda
{
    public sealed class CompletionOverlay : FrameworkElement
    {
        private CompletionPanel _panel;

        public CompletionOverlay()
        {
            DataContextChanged += (s, e) => Refresh();
            IsVisibleChanged += (s, e) => Refresh();
        }

        public event EventHandler Saved;
        public event EventHandler Cancelled;

        protected override int VisualChildrenCount => _panel != null ? 1 : 0;

        protected override Visual GetVisualChild(int index) => _panel;

        protected override Size MeasureOverride(Size availableSize)
        {
            if (_panel == null) return default;
            _panel.Measure(availableSize);
            return _panel.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _panel?.Arrange(new Rect(finalSize));
            return finalSize;
        }

        private void Refresh()
        {
            if (!IsVisible || !(DataContext is AgendaBlockItemViewModel model) || !model.IsCompletionOpen) return;

            if (_panel == null)
            {
                _panel = new CompletionPanel(compact: true)
                {
                    // ListBox can give this element an infinite Width constraint.
                    Width = double.NaN,
                    Padding = new Thickness(0),
                };
                _panel.Chosen += result =>
                {
                    // The data context is read again when a choice is made, because the one panel
                    // serves every model this element is later given.
                    if (DataContext is AgendaBlockItemViewModel m) m.TakeCompletionResult(result);
                    Saved?.Invoke(this, EventArgs.Empty);
                };
                _panel.Cancelled += (s, e) => Cancelled?.Invoke(this, EventArgs.Empty);
                AddVisualChild(_panel);
                AddLogicalChild(_panel);
                InvalidateMeasure();
            }

            _panel.Show(model.BuildCompletionRequest(DateTime.Now));
            // Focus is posted at Input priority, below layout and render, and is skipped if the
            // overlay was hidden in the meantime.
            Dispatcher.BeginInvoke(new Action(() => { if (IsVisible) _panel.Focus(); }),
                DispatcherPriority.Input);
        }
    }
}
