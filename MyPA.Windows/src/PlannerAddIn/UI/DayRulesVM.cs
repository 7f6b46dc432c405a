/*
 * Edits one week of per-day start and end hours stored in application settings, using the primary
 * or secondary work-hours key. The constructor loads or creates a seven-entry string collection,
 * parses each "start,end" entry into a DayRule, and wraps it in a DayRuleVM that receives the same
 * collection and its day index. Each rule's Problem change is re-raised as a change of the
 * combined Problems text. The two commands overwrite rule texts and call Commit on each rule.
 */
using MyPACore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Windows.Input;

namespace PlannerAddIn.UI
{
    public class DayRulesVM : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ApplicationSettingsBase _settings;
        private readonly bool _isPrimary;
        /// <summary>
        /// The settings collection shared with every DayRuleVM, indexed by the DayOfWeek value, so
        /// Sunday is entry 0 and Saturday is entry 6.
        /// </summary>
        private readonly StringCollection _collection;

        public ObservableCollection<DayRuleVM> Rules { get; } = new ObservableCollection<DayRuleVM>();
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Builds one "DayName: Problem" line per rule whose Problem is non-null, and returns null
        /// rather than an empty string when no rule reports a problem.
        /// </summary>
        public string Problems
        {
            get
            {
                List<string> problems = new List<string>();
                foreach (DayRuleVM rule in this.Rules)
                {
                    if (rule.Problem != null)
                    {
                        problems.Add(rule.DayName + ": " + rule.Problem);
                    }
                }
                if (problems.Count == 0)
                {
                    return null;
                }
                return string.Join(Environment.NewLine, problems);
            }
        }
        public ICommand ApplyWeekdaysCommand { get; }
        public ICommand SetOfficeHoursCommand { get; }

        public DayRulesVM(ApplicationSettingsBase settings, bool isPrimary)
        {
            this._settings = settings;
            this._isPrimary = isPrimary;

            // GetOrCreateHours guarantees exactly seven entries, so indexing by (int)day over the
            // range 0 to 6 below stays in range.
            this._collection = this.GetOrCreateHours(isPrimary ? "PrimaryWorkHours" : "SecondaryWorkHours");
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                int i = (int)day;
                DayRule source = ParseEntry(this._collection[i]);
                DayRuleVM rule = new DayRuleVM(this._settings, this._collection, this._isPrimary, i, day, source);
                // Problems is computed on demand and raises nothing itself, so each rule's Problem
                // notification is forwarded under the name Problems.
                rule.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(DayRuleVM.Problem))
                    {
                        this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.Problems)));
                    }
                };
                this.Rules.Add(rule);
            }
            this.ApplyWeekdaysCommand = new RelayCommand(_ =>
            {
                // mirror Monday's hours onto Tue..Fri
                DayRuleVM monday = this.Rules[(int)DayOfWeek.Monday];
                foreach (DayRuleVM rule in this.Rules)
                {
                    DayOfWeek day = rule.Day;
                    if (day >= DayOfWeek.Tuesday && day <= DayOfWeek.Friday)
                    {
                        rule.StartText = monday.StartText;
                        rule.EndText = monday.EndText;
                        // Both texts are set before Commit, so each commit sees the complete
                        // copied range.
                        rule.Commit();
                    }
                }
            });
            this.SetOfficeHoursCommand = new RelayCommand(_ =>
            {
                // use the built-in default week
                StringCollection defaultWeek = DayRulesVM.CreateDefaultWeek(this._isPrimary);
                foreach (DayRuleVM rule in this.Rules)
                {
                    // The default week is rebuilt on every run, then parsed and formatted in the
                    // current culture before being assigned as text, like user input.
                    DayRule source = DayRulesVM.ParseEntry(defaultWeek[(int)rule.Day]);
                    rule.StartText = MyPA.TimeOfDayText.Format(source.Start, System.Globalization.CultureInfo.CurrentCulture);
                    rule.EndText = MyPA.TimeOfDayText.Format(source.End, System.Globalization.CultureInfo.CurrentCulture);
                    rule.Commit();
                }
            });
        }

        private StringCollection GetOrCreateHours(string key)
        {
            // The stored value is replaced when it is missing, is not a StringCollection, or does
            // not have exactly seven entries, and the replacement is written back to the settings.
            if (!(this._settings[key] is StringCollection collection) || collection.Count != 7)
            {
                collection =  DayRulesVM.CreateDefaultWeek(key == "PrimaryWorkHours");
                this._settings[key] = collection;
            }
            return collection;
        }

        /// <summary>
        /// Entries follow enum order starting with Sunday. With work true, weekdays get "9,17" and
        /// weekends get "0,0"; with work false, weekdays get "20,22" and weekends get "14,17".
        /// </summary>
        private static StringCollection CreateDefaultWeek(bool work)
        {
            StringCollection collection = new StringCollection();
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                bool weekday = day != DayOfWeek.Saturday && day != DayOfWeek.Sunday;
                if (work)
                {
                    collection.Add(weekday ? "9,17" : "0,0");
                }
                else
                {
                    collection.Add(weekday ? "20,22" : "14,17");
                }
            }
            return collection;
        }

        private static DayRule ParseEntry(string entry)
        {
            // A null entry counts as "0,0". If the entry has no comma, end stays 0; parts after
            // the second are ignored. Each parsed value is taken as hours by TimeSpan.FromHours.
            string[] parts = (entry ?? "0,0").Split(',');
            float start = 0f;
            float end = 0f;
            if (parts.Length > 0)
            {
                start = MyPACore.Properties.Settings.ParseWorkHour(parts[0]);
            }
            if (parts.Length > 1)
            {
                end = MyPACore.Properties.Settings.ParseWorkHour(parts[1]);
            }
            return new DayRule
            {
                Start = TimeSpan.FromHours(start),
                End = TimeSpan.FromHours(end)
            };
        }
    }
}
