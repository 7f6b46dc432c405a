using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Outlook = Microsoft.Office.Interop.Outlook;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace MyPA
{
    /// <summary>
    /// GridLength animation helper. WPF doesn't ship a built-in one for
    /// GridLength because it can't always know how to interpolate between
    /// e.g. * and pixel measurements — but for a simple "from one
    /// ColumnDefinition.Width / RowDefinition.Height to another using *
    /// units",
    /// animating the Value works. We snap to the destination on
    /// GridUnitType change rather than interpolate across that boundary.
    /// </summary>
    public class GridLengthAnimation : AnimationTimeline
    {
        public static readonly DependencyProperty FromProperty =
            DependencyProperty.Register(nameof(From), typeof(GridLength), typeof(GridLengthAnimation),
                new PropertyMetadata(new GridLength(1, GridUnitType.Star)));

        public static readonly DependencyProperty ToProperty =
            DependencyProperty.Register(nameof(To), typeof(GridLength), typeof(GridLengthAnimation),
                new PropertyMetadata(new GridLength(0, GridUnitType.Star)));

        public static readonly DependencyProperty EasingFunctionProperty =
            DependencyProperty.Register(nameof(EasingFunction), typeof(IEasingFunction), typeof(GridLengthAnimation),
                new PropertyMetadata(null));

        public GridLength From
        {
            get => (GridLength)GetValue(FromProperty);
            set => SetValue(FromProperty, value);
        }

        public GridLength To
        {
            get => (GridLength)GetValue(ToProperty);
            set => SetValue(ToProperty, value);
        }

        public IEasingFunction EasingFunction
        {
            get => (IEasingFunction)GetValue(EasingFunctionProperty);
            set => SetValue(EasingFunctionProperty, value);
        }

        public override Type TargetPropertyType => typeof(GridLength);

        protected override Freezable CreateInstanceCore() => new GridLengthAnimation();

        public override object GetCurrentValue(object defaultOriginValue,
            object defaultDestinationValue, AnimationClock clock)
        {
            // With no clock or no progress yet, the animation holds at From.
            if (clock == null || !clock.CurrentProgress.HasValue)
            {
                return From;
            }

            GridLength from = From;
            GridLength to = To;

            // If the unit types differ we can't interpolate numerically —
            // snap at the halfway point.
            if (from.GridUnitType != to.GridUnitType)
            {
                // Progress is checked before easing, so a unit change snaps at the midpoint of
                // linear time.
                return clock.CurrentProgress.Value < 0.5 ? from : to;
            }

            double progress = clock.CurrentProgress.Value;

            IEasingFunction ease = EasingFunction;
            if (ease != null)
            {
                progress = ease.Ease(progress);
            }

            // Example: From 1*, To 3*, eased progress 0.25 gives 1 + 2 × 0.25 = 1.5*.
            double value = from.Value + (to.Value - from.Value) * progress;
            return new GridLength(value, to.GridUnitType);
        }
    }

    /// <summary>
    /// Every surface in the app is a product of a gather that can take longer than the
    /// user's arrival: an account slice over Outlook's MAPI, a mailbox scan, a local
    /// board build, a worker snapshot. Left unbounded, two of those gathers in flight
    /// apply in the order they *finish* rather than the order they were *asked* - and the
    /// one that finishes last wins.
    /// </summary>
    /// <remarks>
    /// Claim a token per gather and apply it only in the claim's place. A drop is logged
    /// with what overtook it.
    /// </remarks>
    internal sealed class RenderGate
    {
        private readonly string _name;
        private long _generation;

        public RenderGate(string name)
        {
            _name = name;
        }

        /// <summary>Take the next place in line; the caller's work is current until someone claims after it.</summary>
        public long Claim(string what)
        {
            // The increment is atomic, so concurrent claims always receive distinct, rising
            // tokens.
            long token = Interlocked.Increment(ref _generation);
            Logger.LogVerbose($"{_name} {what} #{token}: gathering.");
            return token;
        }

        /// <summary>True while nothing has claimed a later place. Logs either way - a drop is the story.</summary>
        public bool IsCurrent(long token, string what, string detail)
        {
            long latest = Interlocked.Read(ref _generation);
            // Only the newest claim counts as current; any earlier token is dropped even when its
            // own gather finished first.
            bool current = token == latest;
            Logger.LogInfo($"{_name} {what} #{token}: {detail} - " +
                (current ? "applied" : $"dropped, overtaken by #{latest}"));
            return current;
        }
    }

    /// <summary>
    /// The reminder headroom, in pixels, owned in exactly one place. Never negative;
    /// raises <see cref="Changed"/> only when the value actually moves.
    /// </summary>
    internal static class CornerStack
    {
        private static int _reminderPixels;
        public static int ReminderPixels => Volatile.Read(ref _reminderPixels);

        public static event EventHandler Changed;

        public static void SetReminder(int pixels)
        {
            // Negative input is clamped to zero, so the stored value is never negative.
            pixels = Math.Max(0, pixels);
            // Exchange swaps and compares in one step, so setting the same value twice raises
            // Changed only once.
            if (Interlocked.Exchange(ref _reminderPixels, pixels) == pixels) return;
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }
}
