using System;
using System.Configuration;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using MyPA;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace PlannerAddIn.UI
{
	/// <summary>Minimal ICommand for the settings view.</summary>
	public sealed class RelayCommand : ICommand
	{
		private readonly Action<object> _exec;
		private readonly Func<object, bool> _can;

		public RelayCommand(Action<object> exec, Func<object, bool> can = null)
		{
			this._exec = exec;
			this._can = can;
		}

		/// <summary>
		/// With no predicate, the command can always execute.
		/// </summary>
		public bool CanExecute(object parameter) => this._can == null || this._can(parameter);
		public void Execute(object parameter) => this._exec(parameter);
		public event EventHandler CanExecuteChanged
		{
			// Forwarding to RequerySuggested makes WPF re-query CanExecute on its own; nothing
			// raises this event directly.
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}
	}

	// ====================== Section: Scheduling windows ======================

	/// <summary>
	/// Work and personal scheduling windows - one DayRulesVM per line so each can validate
	/// independently and the band strip can show them side by side.
	/// </summary>
	public class SchedulingWindowsSectionVM : SectionVM
	{
		public DayRulesVM PrimaryRules { get; }
		public DayRulesVM SecondaryRules { get; }
		public ICommand CopySecondaryToPrimaryCommand { get; }
		public ICommand CopyPrimaryToSecondaryCommand { get; }

		/// <summary>Built once - Hours of the day.</summary>
		public ObservableCollection<HourOption> HourOptions { get; } = new ObservableCollection<HourOption>();

		public SchedulingWindowsSectionVM(ApplicationSettingsBase s) : base(s)
		{
			this.PrimaryRules = new DayRulesVM(this.Settings, isPrimary: true);
			this.SecondaryRules = new DayRulesVM(this.Settings, isPrimary: false);

			// Work and personal windows must not overlap; each line's warning names the other line.
			for (var i = 0; i < this.PrimaryRules.Rules.Count; i++)
			{
				var work = this.PrimaryRules.Rules[i];
				var personal = this.SecondaryRules.Rules[i];

				Func<DayRuleVM, string, string> overlapWith = (other, otherName) =>
				{
					// A rule whose start equals its end counts as no window and never overlaps.
					if (work.Start == work.End || personal.Start == personal.End)
					{
						return null;
					}

					// Half-open ranges: work 09:00–17:00 and personal 16:00–20:00 overlap, while
					// 17:00–20:00 only touches and passes.
					return work.Start < personal.End && personal.Start < work.End
						? $"Overlaps the {otherName} window ({DayRuleVM.ToHHmm(other.Start)}–{DayRuleVM.ToHHmm(other.End)})"
						: null;
				};

				work.AdditionalValidation = () => overlapWith(personal, "Personal");
				personal.AdditionalValidation = () => overlapWith(work, "Work");

				// Editing one line revalidates the other, so the paired warning appears or clears
				// on both sides.
				work.PropertyChanged += (_, e) =>
				{
					if (e.PropertyName == nameof(work.StartText) || e.PropertyName == nameof(work.EndText))
					{
						personal.Revalidate(commit: true);
					}
				};

				personal.PropertyChanged += (_, e) =>
				{
					if (e.PropertyName == nameof(personal.StartText) || e.PropertyName == nameof(personal.EndText))
					{
						work.Revalidate(commit: true);
					}
				};

				// Validate both independently once, without the overlap check.
				work.Revalidate(commit: false);
				personal.Revalidate(commit: false);
			}

			this.CopySecondaryToPrimaryCommand = new RelayCommand(_ => this.Copy(this.SecondaryRules, this.PrimaryRules));
			this.CopyPrimaryToSecondaryCommand = new RelayCommand(_ => this.Copy(this.PrimaryRules, this.SecondaryRules));

			// The 24 hours, each written the way the current culture writes a time of day.
			var culture = CultureInfo.CurrentCulture;
			// 0 to 23 inclusive gives 24 options.
			for (var hour = 0; hour <= 23; hour++)
			{
				this.HourOptions.Add(new HourOption(hour, TimeOfDayText.Format(TimeSpan.FromHours(hour), culture)));
			}
		}

		// The day's energy shape, as hours (0-23).
		public int PeakStartHour { get => this.Hour("PeakStartHour"); set => this.SetHour("PeakStartHour", value); }
		public int PeakEndHour { get => this.Hour("PeakEndHour"); set => this.SetHour("PeakEndHour", value); }
		public int DipStartHour { get => this.Hour("DipStartHour"); set => this.SetHour("DipStartHour", value); }
		public int DipEndHour { get => this.Hour("DipEndHour"); set => this.SetHour("DipEndHour", value); }

		public TimeSpan? PeakStartTime
		{
			get => TimeSpan.FromHours(this.PeakStartHour);
			set => this.SetHour("PeakStartHour", HourOf(value));
		}
		public TimeSpan? PeakEndTime
		{
			get => TimeSpan.FromHours(this.PeakEndHour);
			set => this.SetHour("PeakEndHour", HourOf(value));
		}
		public TimeSpan? DipStartTime
		{
			get => TimeSpan.FromHours(this.DipStartHour);
			set => this.SetHour("DipStartHour", HourOf(value));
		}
		public TimeSpan? DipEndTime
		{
			get => TimeSpan.FromHours(this.DipEndHour);
			set => this.SetHour("DipEndHour", HourOf(value));
		}

		/// <summary>
		/// A cleared time becomes hour 0; a fractional time is truncated, so 9:30 becomes 9.
		/// </summary>
		private static int HourOf(TimeSpan? time) => time == null ? 0 : (int)time.Value.TotalHours;

		/// <summary>Why the energy hours cannot be used, or null when they can.</summary>
		public string EnergyProblem
		{
			get
			{
				// Peak 9–12 with dip 13–15 passes; a dip of 11–14 overlaps the peak, and a peak of
				// 12–12 ends before it starts.
				if (this.PeakEndHour <= this.PeakStartHour)
				{
					return "Peak hours end before they start.";
				}

				if (this.DipEndHour <= this.DipStartHour)
				{
					return "The dip ends before it starts.";
				}

				return this.PeakStartHour < this.DipEndHour && this.DipStartHour < this.PeakEndHour
					? "Peak hours and the dip overlap."
					: null;
			}
		}

		public Visibility EnergyProblemVisibility
			=> this.EnergyProblem == null ? Visibility.Collapsed : Visibility.Visible;

		/// <summary>
		/// Time zone for the planning day; when none is saved, this PC's own zone is shown.
		/// </summary>
		public string HomeTimeZoneId
		{
			get
			{
				var s = this.Settings["HomeTimeZoneId"] as string;
				// The fallback is only shown; nothing is stored until a different zone is
				// assigned.
				return !string.IsNullOrEmpty(s) ? s : TimeZoneInfo.Local.Id;
			}

			set
			{
				// Comparing with the getter means that picking the shown local zone while nothing
				// is saved stores nothing.
				if (string.IsNullOrEmpty(value) || value == this.HomeTimeZoneId)
				{
					return;
				}

				this.Settings["HomeTimeZoneId"] = value;
				this.OnChanged(nameof(HomeTimeZoneId));
			}
		}
		/// <summary>
		/// A missing or non-int setting reads as 0.
		/// </summary>
		private int Hour(string key) => this.Settings[key] is int v ? v : 0;

		/// <summary>
		/// Written into the settings object on the spot, so the next validation reads what
		/// this edit produced and not what was saved - the scheduling lines do the same.
		/// </summary>
		private void SetHour(string key, int value)
		{
			// Out-of-range input is clamped, so 25 is stored as 23 and -1 as 0.
			var clamped = Math.Max(0, Math.Min(23, value));
			if (this.Hour(key) == value)
			{
				return;
			}

			this.Settings[key] = clamped;
			this.OnChanged(key);
			// "PeakStartHour" becomes "PeakStartTime", which refreshes the TimeSpan twin of the
			// same setting.
			this.OnChanged(key.Replace("Hour", "Time"));
			this.OnChanged(nameof(this.EnergyProblem));
			this.OnChanged(nameof(this.EnergyProblemVisibility));
		}

		/// <summary>
		/// Each copied rule is committed on its own; the source must have at least as many rules as
		/// the target.
		/// </summary>
		private void Copy(DayRulesVM from, DayRulesVM to)
		{
			for (var i = 0; i < to.Rules.Count; i++)
			{
				to.Rules[i].StartText = from.Rules[i].StartText;
				to.Rules[i].EndText = from.Rules[i].EndText;
				to.Rules[i].Commit();
			}
		}
	}
}
