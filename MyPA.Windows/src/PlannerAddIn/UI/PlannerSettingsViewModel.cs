using Microsoft.Win32;

using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;

using SWM = System.Windows.Media;
using SD = System.Drawing;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using MyPA;


namespace PlannerAddIn.UI
{
    public class PlannerSettingsViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The underlying settings bag.</summary>
        public ApplicationSettingsBase Settings { get; }

        private readonly Action _close;
        private readonly ActivationSectionVM _activationSection;
        private readonly AccountsSectionVM _accountsSection;
        private readonly bool _hadConfiguredAccounts;
        private bool _saved;
        private bool _couldPlanWhenOpened;
        private bool _replanRequested;

        private SectionVM _selected;
        /// <summary>The section currently shown in the right-hand detail pane.</summary>
        public SectionVM SelectedSection
        {
            get { return _selected; }
            set { _selected = value; OnChanged(nameof(SelectedSection)); }
        }

        /// <summary>Closes the dialog without saving.</summary>
        public ICommand CancelCommand { get; }

        /// <summary>Persists the settings and closes the dialog.</summary>
        public ICommand SaveCommand { get; }
        /// <summary>True when the form was opened by the first-run setup; used to make Save mean "configure and plan".</summary>
        public bool OpenedFromSetup { get; set; }

        /// <summary>The navigable settings sections, in display order.</summary>
        public ObservableCollection<SectionVM> Sections { get; } = new ObservableCollection<SectionVM>();

        /// <summary>
        /// Captured when the dialog opens so that <c>Cancel</c> can roll back staged changes.
        /// Keyed by settings property name.
        /// </summary>
        private readonly Dictionary<string, object> _snapshot = new Dictionary<string, object>();

        /// <summary>
        /// The working-hours lists captured when the UI opened. A replan is requested only when these
        /// actually change, so every open-and-save doesn't rebuild the plan.
        /// </summary>
        private readonly Dictionary<string, List<string>> _hoursWhenOpened
            = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>
        /// <paramref name="outlook"/> backs the Accounts and Email sections' store/folder pickers, and
        /// <paramref name="close"/> lets the consumer tear the settings page down.
        /// </summary>
        public PlannerSettingsViewModel(ApplicationSettingsBase settings, IOutlookFacade outlook, Action close)
        {
            this.Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _close = close;

            // Taken before any section is built, so the snapshot holds the values as they were on
            // open.
            TakeSnapshot();

            // Work hours are compared on save so a replan happens only if those values really changed.
            TakeWorkingHoursSnapshot();
            // Did we start account setup because none were configured? That decides whether Save
            // replans afterwards - see SaveCommand.
            _hadConfiguredAccounts = MyPA.AccountConfigurationHelper.HasConfiguredAccounts(Settings);
            // Did we enter with a plan possible? Then activation is the only way to make one possible
            // while we're open, and we should plan if it happens, saving or not.
            MyPA.Licensing.LicenseManager.Initialize();
            // Initialize runs before CanUseReplan is read. This value decides whether
            // StartPlanningIfNewlyActivated may ever plan.
            _couldPlanWhenOpened = MyPA.Licensing.LicenseManager.CanUseReplan;

            var accountsSection = new AccountsSectionVM(Settings, outlook) { Icon = "\ue77b", Title = "Accounts" };
            Sections.Add(accountsSection);
            Sections.Add(new SchedulingWindowsSectionVM(Settings) { Icon = "\ue787", Title = "Scheduling Windows" });
            Sections.Add(new MeetingsBuffersSectionVM(Settings) { Icon = "\ue716", Title = "Meetings & Buffers" });
            Sections.Add(new MeetingDetectionSectionVM(Settings) { Icon = "\ue721", Title = "Meeting Detection" });
            Sections.Add(new BusySyncSectionVM(Settings) { Icon = "\ue895", Title = "Busy Sync" });
            Sections.Add(new DailyCommuteSectionVM(Settings) { Icon = "\ue804", Title = "Daily Commute" });
            Sections.Add(new CheckpointsSectionVM(Settings) { Icon = "\ue916", Title = "Checkpoints" });
            Sections.Add(new LunchSectionVM(Settings) { Icon = "🍴", IconFont = "Segoe UI Symbol", Title = "Lunch" });
            var tasksSection = new TasksSectionVM(Settings, outlook) { Icon = "\ue715", Title = "Email" };
            Sections.Add(tasksSection);
            // Only while external task sync is enabled.
            ExternalTasksSectionVM externalTasksSection = MyPA.ExternalTaskSync.IsEnabled(Settings)
                ? new ExternalTasksSectionVM(Settings) { Icon = "\ue774", Title = "External Tasks" }
                : null;
            // External Tasks exists only when sync was enabled at open. Lookups for it elsewhere
            // must allow for it being absent.
            if (externalTasksSection != null) Sections.Add(externalTasksSection);
            Sections.Add(new CategoriesTitlesSectionVM(Settings) { Icon = "\ue8ac", Title = "Appointment Titles" });
            Sections.Add(new AdvancedSectionVM(Settings) { Icon = "\ue713", Title = "Diagnostics & Support" });

            _activationSection = new ActivationSectionVM(Settings) { Icon = "\ue785", Title = "Activation" };
            Sections.Add(_activationSection);
            Sections.Add(new AboutSectionVM { Icon = "\ue946", Title = "About MyPA for Outlook" });
            // When an account changes, hand the accounts to Email's folder loader.
            accountsSection.PropertyChanged += AccountsOnPropertyChanged;

            SelectedSection = Sections.FirstOrDefault();

            _accountsSection = accountsSection;
            // CanSave is derived from SaveBlockedReason, so both are raised. This updates the
            // banner and the Save button's enabled state.
            _accountsSection.ErrorsChanged += (s, e) =>
            {
                OnChanged(nameof(SaveBlockedReason));
                OnChanged(nameof(CanSave));
            };
            // Staged changes are rolled back before the dialog is torn down.
            CancelCommand = new RelayCommand(_ => { DiscardIfUnsaved(); _close(); });
            SaveCommand = new RelayCommand(_ =>
            {
                bool wasConfigured = _hadConfiguredAccounts;
                bool nowConfigured = MyPA.AccountConfigurationHelper.HasConfiguredAccounts(Settings);

                bool accountsChanged = AccountSettingsChanged();
                bool hoursChanged = WorkingHoursChanged();
                // The staged values are already live in Settings, so the change checks above
                // compare the open-time snapshots with the values the user is saving. _saved is
                // set before _close so that a later DiscardIfUnsaved returns without restoring the
                // snapshot.
                Settings["HasSavedSettings"] = true;
                Settings.Save(); _saved = true;
                _close();

                // The first-time setup path wins over the account and working-hours paths. Each
                // path returns, so a save requests at most one replan.
                if (!wasConfigured && nowConfigured)
                {
                    // This is set before the early returns. StartPlanningIfNewlyActivated then
                    // stays quiet even when the startup sequence takes over or no replan is
                    // started here.
                    _replanRequested = true;
                    // When the startup sequence resumes, it takes over the planning and no replan
                    // is requested here.
                    if (StartupSequence.ResumeIfBlocked("accounts chosen in Settings")) return;
                    // Opened from setup without a license that allows replanning: don't start a plan
                    // the user didn't ask for.
                    if (OpenedFromSetup && !MyPA.Licensing.LicenseManager.CanUseReplan) return;

                    ReplanCoordinator.RequestReplan(new ReplanRequest
                    {
                        Visibility = ReplanVisibility.Silent,
                        Reason = "Initial account setup",
                        EnsurePrimaryAccountConfigured = MyPA.AccountConfigurationHelper.EnsureAccountsConfigured,
                        IsUserInitiated = true,
                        DisplayErrors = !OpenedFromSetup
                    });
                    return;
                }

                // Account changes go through AccountsChanged rather than RequestReplan. Returning
                // here means a working-hours change in the same save adds no second request.
                if (accountsChanged)
                {
                    ReplanCoordinator.AccountsChanged("Account settings changed");
                    _replanRequested = true;
                    return;
                }

                // This is reached only when the accounts are unchanged and were not newly
                // configured.
                if (hoursChanged)
                {
                    ReplanCoordinator.RequestReplan(new ReplanRequest
                    {
                        Visibility = ReplanVisibility.Silent,
                        Reason = "Working hours changed",
                        IsUserInitiated = true
                    });
                    _replanRequested = true;
                }
            }, _ => CanSave);
        }

        /// <summary>
        /// Starts planning when the product was activated while the dialog was open and no replan
        /// has been requested yet.
        /// </summary>
        public void StartPlanningIfNewlyActivated()
        {
            // If a plan was already possible at open, activation cannot newly enable one. If a
            // save already asked for a replan, none is added.
            if (_replanRequested || _couldPlanWhenOpened) return;
            if (!MyPA.Licensing.LicenseManager.CanUseReplan) return;
            if (!MyPA.AccountConfigurationHelper.HasConfiguredAccounts(Settings)) return;

            // Set before the startup check so that repeated calls do nothing.
            _replanRequested = true;
            if (StartupSequence.ResumeIfBlocked("activated in Settings")) return;

            ReplanCoordinator.RequestReplan(new ReplanRequest
            {
                Visibility = ReplanVisibility.Silent,
                Reason = "Activated in Settings",
                IsUserInitiated = true
            });
        }


        #region INotifyPropertyChanged Members

        private void OnChanged(string n)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        #endregion


        /// <summary>
        /// Account properties whose errors block saving. This is an allow-list, deliberately.
        /// </summary>
        private static readonly string[] AccountErrorProperties =
        {
            "PrimaryAccount", "PrimaryCalendar",
            "PersonalAccount", "PersonalCalendar",
            "SecondaryAccount", "SecondaryCalendar"
        };

        /// <summary>Saved account settings compared on save to decide whether accounts changed.</summary>
        private static readonly string[] AccountSettingNames =
        {
            "UsePrimaryAccount", "PrimaryAccountEntryId", "PrimaryCalendarEntryId",
            "UseSecondaryAccount", "SecondaryAccountEntryId", "SecondaryCalendarEntryId",
            "UsePersonalAccount", "PersonalAccountEntryId", "PersonalCalendarEntryId"
        };

        /// <summary>Saved working-hours lists compared on save.</summary>
        private static readonly string[] WorkHoursSettingNames =
        {
            "PrimaryWorkHours", "SecondaryWorkHours"
        };

        /// <summary>True when no account error blocks saving.</summary>
        public bool CanSave => SaveBlockedReason == null;


        /// <summary>The first account problem, for the banner; null when there's nothing to say.</summary>
        public string SaveBlockedReason
        {
            get
            {
                // With no errors, CanSave is true. The null check also covers reads that happen
                // before _accountsSection is assigned, such as bindings triggered by the
                // SelectedSection change in the constructor.
                if (_accountsSection == null || !_accountsSection.HasErrors) return null;

                foreach (string property in AccountErrorProperties)
                {
                    // A null result from GetErrors counts as no errors for that property.
                    foreach (object error in _accountsSection.GetErrors(property) ?? System.Linq.Enumerable.Empty<object>())
                    {
                        // Only non-blank string errors on the listed properties supply the banner
                        // text.
                        if (error is string message && !string.IsNullOrWhiteSpace(message)) return message;
                    }
                }

                // Saving is still blocked when the only errors are on unlisted properties or are
                // not strings.
                return "Finish setting up your accounts before saving.";
            }
        }
        private void TakeWorkingHoursSnapshot()
        {
            _hoursWhenOpened.Clear();
            foreach (string name in WorkHoursSettingNames) _hoursWhenOpened[name] = ReadHours(name);
        }

        private bool WorkingHoursChanged()
        {
            foreach (string name in WorkHoursSettingNames)
            {
                if (!_hoursWhenOpened.TryGetValue(name, out List<string> before)) continue;
                List<string> now = ReadHours(name);

                // Lists of different length differ without an element-by-element compare.
                if (before.Count != now.Count) return true;
                if (!before.SequenceEqual(now, StringComparer.Ordinal)) return true;
            }

            return false;
        }

        /// <summary>A copy, not the live collection.</summary>
        private List<string> ReadHours(string name)
        {
            var hours = new List<string>();
            try
            {
                // A null or non-enumerable value reads as an empty list.
                if (Settings[name] is System.Collections.IEnumerable values)
                    foreach (object value in values) hours.Add(value?.ToString() ?? string.Empty);
            }
            catch { /* an unreadable list reads back as what was collected so far */ }
            return hours;
        }
        /// <summary>True when any saved account setting differs from the snapshot captured at open.</summary>
        private bool AccountSettingsChanged()
        {
            foreach (string name in AccountSettingNames)
            {
                // Names missing from the open-time snapshot are skipped. A value that can't be
                // read counts as unchanged.
                if (!_snapshot.TryGetValue(name, out object before)) continue;

                object now;
                try { now = Settings[name]; }
                catch { continue; }

                if (!SameSetting(before, now)) return true;
            }

            return false;
        }

        /// <summary>Compare settings by VALUE, not reference - a string collection is two different objects every save.</summary>
        private static bool SameSetting(object before, object now)
        {
            if (ReferenceEquals(before, now)) return true;
            // Exactly one null means changed. Two nulls means unchanged.
            if (before == null || now == null) return before == null && now == null;

            // Strings are excluded because a string is itself enumerable. Collections compare
            // element by element through ToString. For example, two separate collections holding
            // "a","b" count as the same.
            if (before is System.Collections.IEnumerable b && now is System.Collections.IEnumerable n && !(before is string))
            {
                var left = b.Cast<object>().Select(v => v?.ToString() ?? string.Empty).ToList();
                var right = n.Cast<object>().Select(v => v?.ToString() ?? string.Empty).ToList();
                return left.Count == right.Count && left.SequenceEqual(right, StringComparer.Ordinal);
            }

            // The ToString fallback treats, for example, two distinct objects with equal text as
            // the same setting.
            return Equals(before, now) || string.Equals(before.ToString(), now.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads every settings property into memory so <see cref="RestoreSnapshot"/> can put
        /// them back if the user cancels.
        /// </summary>
        private void TakeSnapshot()
        {
            _snapshot.Clear();
            foreach (SettingsPropertyValue value in Settings.PropertyValues)
            {
                _snapshot[value.Name] = DeepCloneValue(value.Property, value.SerializedValue, value.PropertyValue);
            }
        }

        /// <summary>
        /// Restores every settings property from the open-time snapshot. Called from
        /// <see cref="DiscardIfUnsaved"/> when the dialog is closed without a save.
        /// </summary>
        private void RestoreSnapshot()
        {
            foreach (KeyValuePair<string, object> entry in _snapshot)
            {
                // Nothing is saved here. Only the in-memory values go back, and each is assigned
                // through the indexer.
                Settings[entry.Key] = entry.Value;
            }
        }

        private static object DeepCloneValue(SettingsProperty prop, object serialized, object value)
        {
            // Value types and strings are stored as they are.
            if (value == null) return null;

            Type type = value.GetType();
            if (type.IsValueType || value is string) return value;

            // Try a reflective MemberwiseClone (protected) first; otherwise keep the value itself.
            try
            {
                // MemberwiseClone makes a shallow copy, so objects inside the copy are shared with
                // the live value.
                MethodInfo mi = type.GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi != null) return mi.Invoke(value, null);
            }
            catch { /* fall through */ }

            // When no copy can be made, the snapshot holds the live object itself, so editing it
            // in place also changes the snapshot.
            return value;
        }

        public void DiscardIfUnsaved()
        {
            // Once the settings are saved, or have already been discarded, there is nothing to
            // roll back.
            if (_saved) return;
            RestoreSnapshot();
            // Sections re-read the restored values so the UI matches Settings.
            RefreshSections();
            // Marked as done so a second call does not restore again.
            _saved = true;
        }

        private void RefreshSections() { foreach (var s in Sections) s.Refresh(); }
        private void AccountsOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only account selections reload the Email folders. The Use* toggles refresh only
            // External Tasks.
            if (e.PropertyName == nameof(AccountsSectionVM.PrimaryAccount) || e.PropertyName == nameof(AccountsSectionVM.SecondaryAccount) || e.PropertyName == nameof(AccountsSectionVM.PersonalAccount))
            {
                if (Sections.OfType<TasksSectionVM>().FirstOrDefault() is TasksSectionVM tasks
                    && sender is AccountsSectionVM accounts)
                {
                    tasks.ReloadFolders(accounts.PrimaryAccount, accounts.SecondaryAccount, accounts.PersonalAccount);
                }
            }

            // External Tasks lists the same accounts; rebuild its store/folder picker when they move.
            if (e.PropertyName == nameof(AccountsSectionVM.PrimaryAccount)
                || e.PropertyName == nameof(AccountsSectionVM.SecondaryAccount)
                || e.PropertyName == nameof(AccountsSectionVM.PersonalAccount)
                || e.PropertyName == nameof(AccountsSectionVM.UsePrimaryAccount)
                || e.PropertyName == nameof(AccountsSectionVM.UseSecondaryAccount)
                || e.PropertyName == nameof(AccountsSectionVM.UsePersonalAccount))
                Sections.OfType<ExternalTasksSectionVM>().FirstOrDefault()?.Refresh();
        }



        public void Dispose()
        {
            // Only the activation section is disposed here.
            _activationSection?.Dispose();
        }
    }
}
