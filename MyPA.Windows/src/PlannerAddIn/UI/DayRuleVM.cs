using MyPA;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;

namespace PlannerAddIn.UI
{
	/// <summary>
	/// One weekday's working hours, edited as text. Only a valid pair is written to the settings
	/// collection entry at _index.
	/// </summary>
	public class DayRuleVM : INotifyPropertyChanged, INotifyDataErrorInfo
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public DayOfWeek Day { get; private set; }
		public string DayName { get { return Day.ToString(); } }

		string _startText, _endText;
		public string StartText
		{
			get { return _startText; }
			// Validate runs before the change notice so bindings read the new errors. Commit then
			// saves only when no errors are left.
			set { _startText = value; Validate(); OnChanged("StartText"); Commit(); }
		}
		public string EndText
		{
			get { return _endText; }
			set { _endText = value; Validate(); OnChanged("EndText"); Commit(); }
		}

		/// <summary>
		/// These change only when both texts read and are in order, so they keep the last valid
		/// pair while the texts are in error.
		/// </summary>
		TimeSpan _startTs, _endTs;
		public TimeSpan Start { get { return _startTs; } }
		public TimeSpan End { get { return _endTs; } }

		/// <summary>
		/// A cross-field rule supplied by the owner, run after the shared time checks.
		/// Return null when the day is fine, otherwise the sentence to show.
		/// </summary>
		public Func<string> AdditionalValidation { get; set; }

		readonly ApplicationSettingsBase _settings;
		readonly bool _isPrimary;
		readonly StringCollection _collection;
		readonly int _index;

		readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

		public DayRuleVM(ApplicationSettingsBase settings, StringCollection collection,
			bool isPrimary, int index, DayOfWeek day, DayRule rule)
		{
			_settings = settings; _collection = collection;
			_isPrimary = isPrimary; _index = index; Day = day;
			_startTs = rule.Start; _endTs = rule.End;
			_startText = ToHHmm(rule.Start); _endText = ToHHmm(rule.End);
			// AdditionalValidation is still null here, because an initializer sets it after the
			// constructor. The owner's rule applies from the first Revalidate or edit.
			Validate();
		}

		public void Commit()
		{
			// With errors, the stored entry keeps its last good value.
			if (HasErrors) return;
			var prop = _isPrimary ? "PrimaryWorkHours" : "SecondaryWorkHours";

			// Stored as decimal hours with the invariant culture, so the point never clashes with
			// the comma. For example, 09:00–17:30 is saved as "9,17.5".
			float start = (float)_startTs.TotalHours;
			float end = (float)_endTs.TotalHours;
			// Equal times, such as 09:00–09:00, are always stored as "0,0".
			if (start == end) { start = 0; end = 0; }

			// Persist just this day's entry.
			_collection[_index] = start.ToString(CultureInfo.InvariantCulture) + "," + end.ToString(CultureInfo.InvariantCulture);
			_settings[prop] = _collection;
		}

		// The time of day as shown to the user, in the current culture.
		internal static string ToHHmm(TimeSpan t) { return TimeOfDayText.Format(t, CultureInfo.CurrentCulture); }

		// Reads a typed time of day in the current culture.
		static bool TryParseHHmm(string text, out TimeSpan ts)
		{
			return TimeOfDayText.TryParse(text, CultureInfo.CurrentCulture, out ts);
		}

		static string TimeHint
		{
			get { return "Enter a time, such as " + ToHHmm(TimeSpan.FromHours(9)) + " or 17:30"; }
		}

		/// <summary>
		/// Check the day again, for when something outside the two time fields changed
		/// what a valid day is, and optionally save it.
		/// </summary>
		public void Revalidate(bool commit = false)
		{
			Validate();
			if (commit) Commit();
		}

		/// <summary>
		/// The day's problems as one readable line, or null when they're all fine.
		/// </summary>
		public string Problem
		{
			get
			{
				var uniq = new List<string>();
				foreach (var list in _errors.Values)
					foreach (var message in list)
						if (!uniq.Contains(message)) uniq.Add(message);
				// The owner's message is added to both fields but is listed only once here.
				return uniq.Count > 0 ? string.Join("; ", uniq) : null;
			}
		}

		public bool HasProblem { get { return _errors.Count > 0; } }

		void Validate()
		{
			_errors.Clear();

			TimeSpan s, e;
			bool sOk = TryParseHHmm(_startText, out s);
			bool eOk = TryParseHHmm(_endText, out e);

			if (!sOk) AddError("StartText", TimeHint);
			if (!eOk) AddError("EndText", TimeHint);

			if (_errors.Count == 0)
			{
				// An end equal to the start passes. Only an earlier end is rejected.
				if (e < s) AddError("EndText", "The end must be after the start");
				else
				{
					_startTs = s; _endTs = e;

					// A check that needs more than these two fields is run only once
					// both times read and are in order, and is shown on both fields.
					var extra = AdditionalValidation != null ? AdditionalValidation() : null;
					if (!string.IsNullOrEmpty(extra))
					{
						AddError("StartText", extra);
						AddError("EndText", extra);
					}
				}
			}

			// Both fields are raised every time, because an edit to one can add or clear an error
			// on the other.
			RaiseErrorsChanged("StartText");
			RaiseErrorsChanged("EndText");
			OnChanged("Problem");
			OnChanged("HasProblem");
		}

		void AddError(string prop, string message)
		{
			List<string> list;
			if (!_errors.TryGetValue(prop, out list))
				_errors[prop] = list = new List<string>();
			if (!list.Contains(message)) list.Add(message);
		}

		public bool HasErrors { get { return _errors.Count > 0; } }
		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

		public IEnumerable GetErrors(string propertyName)
		{
			// A null or empty name returns null. This type has no errors for the whole object.
			if (string.IsNullOrEmpty(propertyName)) return null;
			List<string> list;
			return _errors.TryGetValue(propertyName, out list) ? list : null;
		}

		void RaiseErrorsChanged(string name)
		{
			if (ErrorsChanged != null) ErrorsChanged(this, new DataErrorsChangedEventArgs(name));
		}

		void OnChanged(string n)
		{
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n));
		}
	}

	public class DayRule
	{
		public TimeSpan Start { get; set; }
		public TimeSpan End { get; set; }
	}
}
