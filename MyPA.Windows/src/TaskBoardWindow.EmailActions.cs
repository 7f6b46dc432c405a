/*
 * Opens a mail item for each email-type card picked from a context menu. The caller's function
 * turns each task's underlying item into a COM mail object, which is shown without blocking and
 * then released.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using WinForms = System.Windows.Forms;

namespace MyPA
{
    public partial class TaskBoardWindow
    {
        /// <summary>
        /// The action receives the task's raw item and returns a mail object or null; errorPrefix
        /// starts the message box text if anything throws.
        /// </summary>
        private void HandleEmailMenuAction(object sender, RoutedEventArgs e, Func<dynamic, object> action, string errorPrefix)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            // Null cards and non-email cards are dropped without notice; if none remain, the event
            // is left unhandled.
            var emailCards = cards.Where(c => c?.IsEmailTask ?? false).ToList();
            if (emailCards.Count == 0)
            {
                return;
            }

            e.Handled = true;

            var planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                foreach (var card in emailCards)
                {
                    planner.TryWithTaskItem(card.Source, item =>
                    {
                        dynamic mail = null;
                        try
                        {
                            mail = action(item);
                            if (mail != null)
                            {
                                // Display(false) shows the mail without blocking, so the loop
                                // moves on to the next card straight away.
                                mail.Display(false);
                            }
                        }
                        finally
                        {
                            // The reference is released even when Display throws, so a failing
                            // card does not keep its COM mail object alive.
                            if (mail != null && Marshal.IsComObject(mail))
                            {
                                Marshal.ReleaseComObject(mail);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // The catch sits outside the loop, so the first exception that reaches it stops
                // the rest of the cards; finally still restores the cursor.
                System.Windows.MessageBox.Show(
                    this,
                    $"{errorPrefix}: {ex.Message}",
                    "Task Board",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }
    }
}
