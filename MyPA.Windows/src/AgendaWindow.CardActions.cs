/*
 * Opens a Contact Book item in the Day Plan view. For an appointment, the view switches to day
 * weighting and shows it on the date it starts. For a task, it searches the planning store
 * snapshot for appointments that have not ended and carry the task, and takes the earliest by
 * start. It then shows that appointment's day, or, with none found, the task's due date, never
 * earlier than today, and highlights the task. Failures are logged rather than thrown, since Run
 * is async void.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Agenda;
using MyPA.Licensing;
using MyPA.Planning;
using MyPA.Tasks;
using MyPA.Timesheet;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using GlyphTypeface = System.Windows.Media.GlyphTypeface;
using KeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using DragStartedEventArgs = System.Windows.Controls.Primitives.DragStartedEventArgs;
using DragDeltaEventArgs = System.Windows.Controls.Primitives.DragDeltaEventArgs;
using DragCompletedEventArgs = System.Windows.Controls.Primitives.DragCompletedEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfControl = System.Windows.Controls.Control;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class AgendaWindow
    {
        #region Contact Book items in the Day Plan

        /// <summary>
        /// Shows a Contact Book item in the Day Plan: an appointment is opened
        /// directly; a task goes to the first upcoming appointment that carries
        /// it, or else to its due date (not before today), and is highlighted.
        /// </summary>
        sealed class ContactBookItemReveal
        {
            public MyPA.Contacts.ContactItemCard card;

            public AgendaWindow window;

            /// <summary>
            /// Returns at once, without logging, when the window has no view model or no card is
            /// set.
            /// </summary>
            internal async void Run()
            {
                AgendaViewModel viewModel = window._viewModel;
                if (viewModel == null || card == null)
                {
                    return;
                }

                try
                {
                    // Created for both branches, but read only in the task branch.
                    AppointmentTaskMatch match = new AppointmentTaskMatch();
                    if (card.Appointment != null)
                    {
                        viewModel.Weighting = AgendaWeighting.Day;
                        // Shown on the date part of the appointment's start, so the time of day is
                        // dropped.
                        await viewModel.ShowAppointment(card.Appointment.AgendaStart.Date, card.Appointment.Id);
                    }
                    else
                    {
                        match.task = card.Task;
                        // A task with no id is ignored and nothing is shown.
                        if (match.task != null && !string.IsNullOrEmpty(match.task.Id))
                        {
                            // Taken once, so every appointment is tested against the same instant.
                            match.now = DateTime.Now;
                            // A missing planner, store or snapshot yields no appointments, so the
                            // task falls back to its due date.
                            IEnumerable<OutlookAppointment> source = (Planner.Singleton?.Store?.Snapshot()?.Appointments ?? Array.Empty<OutlookAppointment>()).Where(match.IsUpcomingWithTask);
                            OutlookAppointment first = source.OrderBy((OutlookAppointment a) => a.AgendaStart).FirstOrDefault();
                            DateTime? dueDate;
                            // Dates at DateTime.MinValue, or in year 4500 and later, are treated
                            // as no due date.
                            if (match.task.DueDate > DateTime.MinValue && match.task.DueDate.Year < 4500)
                            {
                                dueDate = match.task.DueDate.Date;
                            }
                            else
                            {
                                dueDate = null;
                            }

                            // Example: with no upcoming appointment and a due date three days ago,
                            // today is shown; due next Friday, that Friday is shown; with no due
                            // date, today is shown. An upcoming appointment always wins over the
                            // due date.
                            DateTime date = first?.AgendaStart.Date ?? ((!dueDate.HasValue || dueDate.Value < DateTime.Today) ? DateTime.Today : dueDate.Value);
                            viewModel.Weighting = AgendaWeighting.Day;
                            await viewModel.ShowAppointment(date, first?.Id);
                            // The highlight is set after the view has moved; the second argument
                            // is true only when no appointment was found.
                            viewModel.SetHighlightedTask(match.task.Id, first == null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Everything is caught here, because no caller can await an async void method.
                    Logger.LogError("Could not show a Contact Book item in the Day Plan.", ex);
                }
            }
        }
        #endregion
    }
}
