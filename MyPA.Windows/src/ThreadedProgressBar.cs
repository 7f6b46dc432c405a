using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MyPA
{
    /// <summary>
    /// An indeterminate progress bar that moves on its OWN dispatcher thread.
    ///
    /// Why not just a normal progress bar: a storyboard animates on whichever thread
    /// runs the UI, so while that thread is busy the bar freezes. This runs on a background
    /// dispatcher instead, so it keeps gliding no matter what else the process is doing,
    /// and puts no periodic work on the UI thread for other tasks to compete with.
    ///
    /// It renders through a HostVisual rather than creating a window.
    /// </summary>
    public sealed class ThreadedProgressBar : FrameworkElement
    {
        private HostVisual _host;
        private Dispatcher _thread;
        private VisualTargetSource _source;

        public ThreadedProgressBar()
        {
            Height = 6;
            Unloaded += (s, e) => Stop();
        }

        public bool IsRunning { get { return _thread != null; } }

        public void Start()
        {
            if (_thread != null) return;

            // An unset or non-positive size falls back to 340 by 6.
            double width  = double.IsNaN(Width)  || Width  <= 0 ? 340 : Width;
            double height = double.IsNaN(Height) || Height <= 0 ? 6   : Height;

            var host = new HostVisual();
            _host = host;
            // Adding the HostVisual as a visual child links the background thread's rendering into
            // this element's tree.
            AddVisualChild(host);

            var thread = UiThread.StartDispatcher("Progress bar", true);
            _thread = thread;

            // The bar is built on the background thread because its elements belong to whichever
            // thread creates them; width and height are copied first so that thread never reads
            // this element.
            thread.BeginInvoke(new Action(() =>
            {
                _source = new VisualTargetSource(host) { RootVisual = BuildBar(width, height) };
            }));
        }

        public void Stop()
        {
            var thread = _thread;
            if (thread == null) return;
            // Cleared before anything else, so a second Stop, including the one from Unloaded,
            // returns at once.
            _thread = null;

            if (_host != null) { RemoveVisualChild(_host); _host = null; }
            // Once the thread is shutting down, no more work can be queued to it.
            if (thread.HasShutdownStarted) return;

            // Tear the source down on its own thread, then let the thread go.
            thread.BeginInvoke(new Action(() =>
            {
                try { _source?.Dispose(); _source = null; }
                catch (Exception ex) { Logger.LogError("Could not take the progress bar down cleanly.", ex); }
            }));
            // Queued after the dispose, so the source is torn down before the thread exits.
            thread.BeginInvokeShutdown(DispatcherPriority.Background);
        }

        protected override int VisualChildrenCount { get { return _host != null ? 1 : 0; } }

        protected override Visual GetVisualChild(int index)
        {
            if (_host == null || index != 0) throw new ArgumentOutOfRangeException("index");
            return _host;
        }

        /// Track with a block gliding along it. Built on — and only ever seen from — the
        /// dispatcher thread it belongs to.
        private static UIElement BuildBar(double width, double height)
        {
            var track = new SolidColorBrush(Color.FromRgb(241, 243, 249));
            track.Freeze();
            var block = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            block.Freeze();

            // Starting at -80, the block's own width, begins it fully out of view to the left.
            var glide = new TranslateTransform(-80, 0);
            var mover = new Border
            {
                Width = 80, Height = height, CornerRadius = new CornerRadius(3),
                Background = block, HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = glide
            };

            var bar = new Grid
            {
                Width = width, Height = height, ClipToBounds = true, SnapsToDevicePixels = true
            };
            bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = track });
            bar.Children.Add(mover);

            // Animating a transform that is NOT in the layout is render-only work -
            // nothing gets re-measured or re-arranged. A WidthProperty animation here
            // would re-layout on this dispatcher on every frame, for no visual gain.
            glide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
            {
                From = -80, To = width,
                Duration = TimeSpan.FromSeconds(1.5),
                RepeatBehavior = RepeatBehavior.Forever
            });

            return bar;
        }

        /// A PresentationSource over a HostVisual, so ordinary WPF content can be hosted
        /// without a window. Set <see cref="RootVisual"/> to swap visuals.
        private sealed class VisualTargetSource : PresentationSource, IDisposable
        {
            private readonly VisualTarget _target;
            private bool _disposed;

            public VisualTargetSource(HostVisual host) { _target = new VisualTarget(host); }

            public override Visual RootVisual
            {
                get { return _target.RootVisual; }
                set
                {
                    var old = _target.RootVisual;
                    _target.RootVisual = value;
                    // Tells PresentationSource the root changed so the old tree is detached and
                    // the new one attached.
                    RootChanged(old, value);

                    // A visual parented directly to a VisualTarget is never measured or
                    // arranged on its own.
                    if (value is UIElement root) { root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                                                   root.Arrange(new Rect(root.DesiredSize)); }
                }
            }

            public override bool IsDisposed { get { return _disposed; } }

            protected override CompositionTarget GetCompositionTargetCore() { return _target; }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                // Clearing the root first detaches the bar before the target is disposed.
                RootVisual = null;
                _target.Dispose();
            }
        }
    }
}
