/*
 * Shows a modal dialog whose date and time fields are prefilled from a starting moment, and
 * returns the moment the user confirms. Finish combines the two fields, moves a moment that is not
 * in the future to one minute from now, and sets DialogResult, which closes the dialog. The cancel
 * button closes the dialog without an answer, so Ask returns false and hands back the starting
 * value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MyPA.Mail.Compose
{
    /// <summary>
    /// Asks for the date and time at which a mail should be sent.
    /// </summary>
    public sealed class SendAtWindow : ModernWindow
    {
        private DateTime? _answer;
        private readonly DateField _date = new DateField { MinWidth = 170 };
        private readonly TimeField _time = new TimeField { Width = 100, Margin = new Thickness(8, 0, 0, 0) };

        private SendAtWindow(DateTime initial)
        {
            Title = "Send at";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Topmost = true;

            _date.SelectedDate = initial.Date;
            _time.Time = initial.TimeOfDay;

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(_date);
            row.Children.Add(_time);

            var send = new Button
            {
                Content = "Send then",
                IsDefault = true,
                Padding = new Thickness(14, 4, 14, 4),
                Margin = new Thickness(0, 0, 8, 0)
            };
            send.Click += (_, _) => Finish();

            var cancel = new Button
            {
                Content = "Cancel",
                IsCancel = true,
                Padding = new Thickness(14, 4, 14, 4)
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            buttons.Children.Add(send);
            buttons.Children.Add(cancel);

            var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };
            stack.Children.Add(new TextBlock
            {
                Text = "Outlook holds it in the Outbox until then.",
                Foreground = Brushes.DimGray
            });
            stack.Children.Add(row);
            stack.Children.Add(buttons);

            Content = stack;
        }

        private void Finish()
        {
            // With no date chosen the button does nothing and the dialog stays open.
            if (_date.SelectedDate == null) return;
            // An empty time defaults to 08:00, so a date of the 5th with no time gives 08:00 on
            // the 5th.
            var value = _date.SelectedDate.Value.Date + (_time.Time ?? TimeSpan.FromHours(8));
            // A moment that is not in the future becomes one minute from now; for example, 09:00
            // chosen at 10:30 gives 10:31.
            _answer = value > DateTime.Now ? value : DateTime.Now.AddMinutes(1);
            DialogResult = true;
        }

        public static bool Ask(DateTime initial, out DateTime at)
        {
            var window = new SendAtWindow(initial);
            // Ask returns true only if the dialog was confirmed and Finish stored an answer.
            var chosen = window.ShowDialog() == true && window._answer != null;
            // When nothing was chosen, the caller gets the starting value back unchanged.
            at = window._answer ?? initial;
            return chosen;
        }
    }
}
