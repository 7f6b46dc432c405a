/*
 * Turns one day's built timesheet into the collections, brushes and texts a WPF timesheet view
 * binds to. A day is identified by a CacheKey made from the selected date and the filter options
 * taken from settings and the selected account. LoadDayAsync and RefreshDayAsync build the day
 * through TimesheetService on a worker thread and store it in the cache. If their render-gate
 * claim is still current, they pass the result to ApplyResult, which fills the entry rows, strip
 * bands, totals, headline, timeline, task, meeting and category views, the summary texts and the
 * export preview. Changing the date, the account or an include flag starts a load, while the sort,
 * view and export-format settings only re-read the result already held in _currentResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MyPACore;

namespace MyPA.Timesheet
{
    internal sealed class TimesheetViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Value identity for one cached day: the date plus every filter option that shapes the
        /// built result, so two loads with the same date and options share one cache entry. When
        /// options is null, fixed defaults fill in so a key can still be formed.
        /// </summary>
        private readonly struct CacheKey : IEquatable<CacheKey>
        {
            /// <summary>
            /// These fields mirror the filter options passed to BuildDay. An option added there
            /// that changes the result needs a field here, a term in Equals and a term in
            /// GetHashCode, or two different days' results would share one cache slot.
            /// </summary>
            private readonly DateTime _date;
            private readonly bool _includeBuffer;
            private readonly bool _includePrimaryAccount;
            private readonly bool _includeSecondaryAccount;
            private readonly bool _includePersonalAccount;
            private readonly TimesheetMultiCategoryPolicy _policy;
            private readonly int _bufferBefore;
            private readonly int _bufferAfter;
            private readonly TimeSpan _workdayStart;
            private readonly TimeSpan _workdayEnd;

            public CacheKey(DateTime date, TimesheetFilterOptions options)
            {
                // Truncating to midnight makes 09:00 and 14:30 on the same day give the same key,
                // which InvalidateDay relies on when it matches keys by Date.
                _date = date.Date;
                // Defaults when options is null: buffer off, all three accounts on, SplitEven
                // policy, zero buffer minutes, and a 9:00–17:30 workday.
                _includeBuffer = options?.IncludeBuffer ?? false;
                _includePrimaryAccount = options?.IncludePrimaryAccount ?? true;
                _includeSecondaryAccount = options?.IncludeSecondaryAccount ?? true;
                _includePersonalAccount = options?.IncludePersonalAccount ?? true;
                _policy = options?.MultiCategoryPolicy ?? TimesheetMultiCategoryPolicy.SplitEven;
                _bufferBefore = options?.BufferBeforeMinutes ?? 0;
                _bufferAfter = options?.BufferAfterMinutes ?? 0;
                _workdayStart = options?.WorkdayStart ?? new TimeSpan(9, 0, 0);
                _workdayEnd = options?.WorkdayEnd ?? new TimeSpan(17, 30, 0);
            }

            /// <summary>
            /// Exposed so InvalidateDay can find every key for a day, whatever the other options
            /// were.
            /// </summary>
            public DateTime Date => _date;

            /// <summary>
            /// All ten fields must match. A key that differs only in, say, _workdayEnd (17:00
            /// against 17:30) is a separate entry.
            /// </summary>
            public bool Equals(CacheKey other)
            {
                return _date == other._date
                    && _includeBuffer == other._includeBuffer
                    && _includePrimaryAccount == other._includePrimaryAccount
                    && _includeSecondaryAccount == other._includeSecondaryAccount
                    && _includePersonalAccount == other._includePersonalAccount
                    && _policy == other._policy
                    && _bufferBefore == other._bufferBefore
                    && _bufferAfter == other._bufferAfter
                    && _workdayStart == other._workdayStart
                    && _workdayEnd == other._workdayEnd;
            }

            public override bool Equals(object obj) => obj is CacheKey other && Equals(other);

            /// <summary>
            /// Mixes the fields one after another by multiplying the running hash and XOR-ing in
            /// the next field. Every field compared in Equals is mixed in, so equal keys always
            /// hash equally.
            /// </summary>
            public override int GetHashCode()
            {
                // unchecked lets the multiplications wrap on overflow instead of throwing when the
                // project builds with overflow checking on.
                unchecked
                {
                    var hash = _date.GetHashCode();
                    hash = (hash * 397) ^ _includeBuffer.GetHashCode();
                    hash = (hash * 397) ^ _includePrimaryAccount.GetHashCode();
                    hash = (hash * 397) ^ _includeSecondaryAccount.GetHashCode();
                    hash = (hash * 397) ^ _includePersonalAccount.GetHashCode();
                    hash = (hash * 397) ^ (int)_policy;
                    hash = (hash * 397) ^ _bufferBefore;
                    hash = (hash * 397) ^ _bufferAfter;
                    hash = (hash * 397) ^ _workdayStart.GetHashCode();
                    hash = (hash * 397) ^ _workdayEnd.GetHashCode();
                    return hash;
                }
            }
        }

        /// <summary>
        /// Shape of the last applied result. It is null after a result without a shape, and it is
        /// what the public Shape property returns.
        /// </summary>
        private TimesheetDayShape _shape;
        /// <summary>
        /// One of the option objects in Accounts, or null when no account is configured.
        /// BuildAccountOptions and RefreshAccountsIfChanged assign it directly so that no load
        /// starts.
        /// </summary>
        private TimesheetAccountOption _selectedAccount;

        /// <summary>
        /// Created once in the constructor with a null argument and used for every day build, from
        /// a worker thread.
        /// </summary>
        private readonly TimesheetService _service;
        private DateTime _selectedDate;
        private bool _isLoading;
        private TimesheetViewKind _selectedView;
        private TimesheetExportFormat _selectedExportFormat;
        private bool _includePrimaryAccount;
        private bool _includeSecondaryAccount;
        private bool _includePersonalAccount;
        private bool _sortTasksByDuration;
        private string _copyPreviewText;
        /// <summary>
        /// The result currently on screen. The export preview, both copy commands and the task
        /// re-sort read it, and it stays null until the first result is applied.
        /// </summary>
        private TimesheetDayResult _currentResult;

        /// <summary>
        /// Raised after a day's result, or the day shape, has been applied.
        /// </summary>
        public event EventHandler DayApplied;

        /// <summary>The day shape the log is built from.</summary>
        public TimesheetDayShape Shape => _shape;

        /// <summary>Display name of the primary (work) account.</summary>
        public string PrimaryAccountName => NameFor(MyPACore.Properties.Settings.Default.PrimaryAccountEntryId, "Work");

        /// <summary>Display name of the secondary account.</summary>
        public string SecondaryAccountName => NameFor(MyPACore.Properties.Settings.Default.SecondaryAccountEntryId, "Secondary");

        /// <summary>Display name of the personal account.</summary>
        public string PersonalAccountName => NameFor(MyPACore.Properties.Settings.Default.PersonalAccountEntryId, "Personal");

        // Each account's display name is looked up once and then kept.
        private readonly Dictionary<string, string> _accountNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves an account's display name through Planner, caching it per entry id without
        /// regard to case. A blank id returns the fallback and is not cached. If Planner.Singleton
        /// is null, throws, or returns a blank name, the fallback is cached, so later calls for
        /// that id return it without asking again.
        /// </summary>
        private string NameFor(string entryId, string fallback)
        {
            if (string.IsNullOrWhiteSpace(entryId))
            {
                return fallback;
            }

            // The lock covers only the dictionary, not the Planner call. Two callers can therefore
            // both resolve the same id, and the later write is the one that stays.
            lock (_accountNames)
            {
                if (_accountNames.TryGetValue(entryId, out var cached))
                {
                    return cached;
                }
            }

            string name = fallback;
            try
            {
                // A null Planner.Singleton makes resolved null, so the fallback is kept.
                var resolved = Planner.Singleton?.GetAccountDisplayName(entryId, null);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    name = resolved;
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not name a timesheet account: " + ex.Message);
            }

            lock (_accountNames)
            {
                _accountNames[entryId] = name;
            }

            return name;
        }

        /// <summary>The account the timesheet is viewing: its work log, its calendar, its tasks.</summary>
        public TimesheetAccountOption SelectedAccount
        {
            get => _selectedAccount;
            // The comparison is by reference, so a different option object for the same account
            // still counts as a change. The include flags are written before the load because
            // BuildFilterOptions reads them and SelectedAccount to form both the options and the
            // cache key. forceReload builds anew even when a result for that key is cached.
            set
            {
                if (ReferenceEquals(_selectedAccount, value))
                {
                    return;
                }

                _selectedAccount = value;
                OnPropertyChanged();
                ApplySelectedAccountFlags();
                LoadDayAsync(forceReload: true);
            }
        }

        /// <summary>
        /// False when the selected account has no work log. The log then builds from the
        /// calendar only.
        /// </summary>
        public bool SelectedAccountHasWorkLog => Planner.Singleton?.AccountHasWorkLog(_selectedAccount?.EntryId) ?? true;

        /// <summary>Visible when the apparent work can't be recorded, and says why.</summary>
        public Visibility WorkLogUnavailableVisibility => SelectedAccountHasWorkLog ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Why the log can't see this account's work, for the banner above it.</summary>
        public string WorkLogUnavailableText =>
            (_selectedAccount?.Name ?? "This account") +
            " can't save task records because it has no Journal folder. " +
            "Time logged against it isn't kept, so this log shows only the account's own appointments.";

        /// <summary>
        /// These three properties are computed and have no backing field, so bindings refresh only
        /// when notified here. Both loaders call this at the start, so the banner follows the
        /// account in use.
        /// </summary>
        private void NotifyWorkLogAvailability()
        {
            OnPropertyChanged(nameof(SelectedAccountHasWorkLog));
            OnPropertyChanged(nameof(WorkLogUnavailableVisibility));
            OnPropertyChanged(nameof(WorkLogUnavailableText));
        }

        /// <summary>
        /// Refills Accounts in a fixed order (Primary, Secondary, Personal), skipping slots that
        /// are not enabled. It selects Primary if present, otherwise the first entry, or null when
        /// the list is empty. The field is set directly, so no load starts, and the caller decides
        /// when to load.
        /// </summary>
        private void BuildAccountOptions()
        {
            Accounts.Clear();
            AddAccount(HasPrimaryAccount, MyPACore.Properties.Settings.Default.PrimaryAccountEntryId, PrimaryAccountName, TimesheetAccountSlot.Primary);
            AddAccount(HasSecondaryAccount, MyPACore.Properties.Settings.Default.SecondaryAccountEntryId, SecondaryAccountName, TimesheetAccountSlot.Secondary);
            AddAccount(HasPersonalAccount, MyPACore.Properties.Settings.Default.PersonalAccountEntryId, PersonalAccountName, TimesheetAccountSlot.Personal);

            // When Primary is disabled but Personal is enabled, the selection falls to Personal
            // (or to Secondary if that is enabled and listed first).
            _selectedAccount = Accounts.FirstOrDefault(a => a.Slot == TimesheetAccountSlot.Primary) ?? Accounts.FirstOrDefault();
            ApplySelectedAccountFlags();
            OnPropertyChanged(nameof(SelectedAccount));
            NotifyWorkLogAvailability();
        }

        /// <summary>
        /// Rebuilds the account list if the settings changed, keeping the selection on the same
        /// account. True if there was a change, so the caller only reloads when it has to.
        /// </summary>
        public bool RefreshAccountsIfChanged()
        {
            // Builds the enabled accounts from current settings as slot-tagged ids, in the same
            // order Accounts is filled. For example, primary "A" and personal "C" give ["P:A",
            // "H:C"]. The tag keeps one id used in two slots distinct.
            var before = new List<string>();
            if (HasPrimaryAccount) before.Add("P:" + MyPACore.Properties.Settings.Default.PrimaryAccountEntryId);
            if (HasSecondaryAccount) before.Add("S:" + MyPACore.Properties.Settings.Default.SecondaryAccountEntryId);
            if (HasPersonalAccount) before.Add("H:" + MyPACore.Properties.Settings.Default.PersonalAccountEntryId);

            // Tags the listed accounts the same way, so the two sequences compare equal only when
            // the same ids sit in the same slots in the same order. Any slot other than Primary or
            // Secondary gets "H:".
            var after = Accounts.Select(
                a => (a.Slot == TimesheetAccountSlot.Primary ? "P:" : a.Slot == TimesheetAccountSlot.Secondary ? "S:" : "H:") + a.EntryId);
            if (before.SequenceEqual(after, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            // The old selection is kept because BuildAccountOptions resets the selection to its
            // default.
            var previous = _selectedAccount;
            BuildAccountOptions();

            // The rebuild creates new option objects, so the match is by slot and entry id rather
            // than by reference. If the old account is gone, the default chosen by
            // BuildAccountOptions stays selected.
            var keep = previous == null
                ? null
                : Accounts.FirstOrDefault(a => a.Slot == previous.Slot
                    && string.Equals(a.EntryId, previous.EntryId, StringComparison.OrdinalIgnoreCase));
            // Notifies again only when the kept account is not already the default selection.
            if (keep != null && !ReferenceEquals(keep, _selectedAccount))
            {
                _selectedAccount = keep;
                ApplySelectedAccountFlags();
                OnPropertyChanged(nameof(SelectedAccount));
                NotifyWorkLogAvailability();
            }

            // True even when the selection did not move. No load is started here, and the caller
            // reloads.
            return true;
        }

        /// <summary>
        /// At most one flag is set, matching the selected slot, and a null selection clears all
        /// three. The backing fields are written directly, skipping the Include setters, so three
        /// separate reloads are not started. The notifications still update bound controls.
        /// </summary>
        private void ApplySelectedAccountFlags()
        {
            var slot = _selectedAccount?.Slot;
            _includePrimaryAccount = slot == TimesheetAccountSlot.Primary;
            _includeSecondaryAccount = slot == TimesheetAccountSlot.Secondary;
            _includePersonalAccount = slot == TimesheetAccountSlot.Personal;
            OnPropertyChanged(nameof(IncludePrimaryAccount));
            OnPropertyChanged(nameof(IncludeSecondaryAccount));
            OnPropertyChanged(nameof(IncludePersonalAccount));
        }

        /// <summary>Unaccounted time on the log's day — the one row that asks to be click-filled.</summary>
        public bool HasUnaccountedTime { get; private set; }

        /// <summary>The empty state, shown instead of an empty table.</summary>
        public Visibility EmptyDayVisibility => EntryRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// With no shape, the entry rows, strip bands and total rows are emptied and the headline
        /// is still updated. DayApplied is raised on that path too, so listeners see the empty day.
        /// inPlace affects only the entry rows, while the bands and totals are always rebuilt.
        /// </summary>
        private void ApplyEntries(TimesheetDayResult result, bool inPlace = false)
        {
            _shape = result?.Shape;
            if (_shape == null)
            {
                EntryRows.Clear();
                StripBands.Clear();
                TotalRows.Clear();
                // The headline comes from the result's summary, so it can report tracked or
                // unaccounted time even when there is no shape to list.
                ApplyHeadline(result);
                OnPropertyChanged(nameof(EmptyDayVisibility));
                DayApplied?.Invoke(this, EventArgs.Empty);
                return;
            }

            ApplyEntryRows(_shape, inPlace);
            ApplyStripBands(_shape);
            ApplyTotals(result);
            ApplyHeadline(result);
            DayApplied?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyEntryRows(TimesheetDayShape shape, bool inPlace = false)
        {
            // Every row of the shape becomes a fresh view model, either a gap row or an entry row,
            // in shape order.
            var built = new List<TimesheetEntryRowViewModel>(shape.Rows.Count);
            foreach (var row in shape.Rows)
            {
                built.Add(row.Kind == TimesheetDayRowKind.Gap ? BuildGapRow(row) : BuildEntryRow(row));
            }

            // Merge targets are set before reconciling because they change each row's Signature,
            // which ReconcileRows compares to decide whether a row is replaced.
            MarkMergeableGaps(built);

            // In-place updates keep row objects whose key and signature are unchanged, so the list
            // keeps its scroll position and selection across a refresh.
            if (inPlace)
            {
                ReconcileRows(EntryRows, built);
            }
            else
            {
                EntryRows.Clear();
                foreach (var row in built)
                {
                    EntryRows.Add(row);
                }
            }

            OnPropertyChanged(nameof(EmptyDayVisibility));
        }

        /// <summary>
        /// Edits target until its keys and signatures match source, changing as few items as it
        /// can. If either side holds a duplicate key, matching by key would be ambiguous, so it
        /// falls back to a full clear and refill. Example: target [a,b,c] and source [c,a].
        /// Removing b leaves [a,c]. At j=0 the wanted key is c, found at index 1 and moved to 0,
        /// giving [c,a]. At j=1 the key a already matches.
        /// </summary>
        private static void ReconcileRows(ObservableCollection<TimesheetEntryRowViewModel> target, IReadOnlyList<TimesheetEntryRowViewModel> source)
        {
            var requested = new HashSet<string>(StringComparer.Ordinal);
            var uniqueSource = true;
            foreach (var row in source)
            {
                // The first duplicate is enough to force the fallback, so the scan stops there.
                if (!requested.Add(row.Key))
                {
                    uniqueSource = false;
                    break;
                }
            }

            var currentKeys = new HashSet<string>(StringComparer.Ordinal);
            var uniqueTarget = true;
            // Target keys are collected only when source is unique; otherwise the fallback is
            // already certain.
            if (uniqueSource)
            {
                foreach (var row in target)
                {
                    if (!currentKeys.Add(row.Key))
                    {
                        uniqueTarget = false;
                        break;
                    }
                }
            }

            if (!uniqueSource || !uniqueTarget)
            {
                target.Clear();
                foreach (var row in source)
                {
                    target.Add(row);
                }

                return;
            }

            // The walk runs backwards so RemoveAt does not shift rows that are still to be
            // checked. Afterwards every target key appears in source.
            for (var i = target.Count - 1; i >= 0; i--)
            {
                if (!requested.Contains(target[i].Key))
                {
                    target.RemoveAt(i);
                }
            }

            // Positions before j are already settled, so each step only places source[j] at index
            // j.
            for (var j = 0; j < source.Count; j++)
            {
                var requestedRow = source[j];
                // j past the end of target means source[j] is new, and the Insert below appends
                // it.
                if (j >= target.Count || !string.Equals(target[j].Key, requestedRow.Key, StringComparison.Ordinal))
                {
                    var existing = -1;
                    // The search starts after j because earlier slots already hold their final
                    // rows.
                    for (var k = j + 1; k < target.Count; k++)
                    {
                        if (string.Equals(target[k].Key, requestedRow.Key, StringComparison.Ordinal))
                        {
                            existing = k;
                            break;
                        }
                    }

                    if (existing < 0)
                    {
                        // The inserted row is source[j] itself, so no signature check is needed
                        // and the loop moves on.
                        target.Insert(j, requestedRow);
                        continue;
                    }

                    // Move keeps the same object, so controls bound to it keep their state.
                    target.Move(existing, j);
                }

                // Same key but different content, for example a gap whose end time moved, replaces
                // the row with the new object.
                if (!string.Equals(target[j].Signature, requestedRow.Signature, StringComparison.Ordinal))
                {
                    target[j] = requestedRow;
                }
            }

            // Drops anything left past source.Count so both lists end the same length.
            while (target.Count > source.Count)
            {
                target.RemoveAt(target.Count - 1);
            }
        }

        /// <summary>
        /// Offers merge targets around “Unaccounted” rows: the work-log entry or the appointment
        /// directly above and below.
        /// </summary>
        private static void MarkMergeableGaps(IReadOnlyList<TimesheetEntryRowViewModel> rows)
        {
            // Each gap row looks only at its immediate neighbours in the built list. Non-gap rows
            // are left untouched.
            for (var i = 0; i < rows.Count; i++)
            {
                var gap = rows[i];
                if (gap == null || !gap.IsGap)
                {
                    continue;
                }

                // The first and last rows have a missing neighbour on one side, which leaves that
                // side with no merge target.
                var above = i > 0 ? rows[i - 1] : null;
                var below = i + 1 < rows.Count ? rows[i + 1] : null;

                // Stretchable needs a work-log id and Extendable needs none, so each side gets at
                // most one kind of target: a work-log id to add the time to, or an appointment row
                // to claim extra time on.
                gap.MergeUpTargetId = Stretchable(above) ? above.WorkLogId : null;
                gap.MergeDownTargetId = Stretchable(below) ? below.WorkLogId : null;
                gap.MergeUpAppointment = Extendable(above) ? above : null;
                gap.MergeDownAppointment = Extendable(below) ? below : null;

                // A merge button shows only on a side that has a target of either kind.
                gap.MergeUpVisibility =
                    gap.MergeUpTargetId == null && gap.MergeUpAppointment == null
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                gap.MergeDownVisibility =
                    gap.MergeDownTargetId == null && gap.MergeDownAppointment == null
                        ? Visibility.Collapsed
                        : Visibility.Visible;

                // The tooltip names the appointment when the target is one. Otherwise it refers to
                // the work-log entry on that side.
                gap.MergeUpToolTip = gap.MergeUpAppointment != null
                    ? $"Count this as extra time on “{gap.MergeUpAppointment.SourceTitle}”."
                    : "Add this time to the entry above.";
                gap.MergeDownToolTip = gap.MergeDownAppointment != null
                    ? $"Count this as extra time on “{gap.MergeDownAppointment.SourceTitle}”."
                    : "Add this time to the entry below.";
                // The merge fields change after the row was built, so the signature is recomputed
                // for ReconcileRows to see them.
                gap.RefreshSignature();
            }
        }

        /// <summary>
        /// A timed, non-gap row that has a work-log entry, whose record can be lengthened by the
        /// gap's minutes.
        /// </summary>
        private static bool Stretchable(TimesheetEntryRowViewModel row)
            => row != null && !row.IsGap && !row.IsAllDay && !string.IsNullOrEmpty(row.WorkLogId);

        // Extra time can be claimed only from a real, timed meeting or other appointment
        // that has no work-log entry of its own.
        private static bool Extendable(TimesheetEntryRowViewModel row)
            => row != null && !row.IsGap && !row.IsAllDay && string.IsNullOrEmpty(row.WorkLogId)
               && !row.IsDerived
               && (row.SegmentType == TimesheetSegmentType.Meeting
                   || row.SegmentType == TimesheetSegmentType.Other);

        /// <summary>
        /// The key comes from the gap's start ticks only. A gap that starts at the same time keeps
        /// its identity across refreshes even if its end moves, and the changed signature then
        /// replaces its contents. AccentFor(null) gives the gap colour through its default case.
        /// </summary>
        private static TimesheetEntryRowViewModel BuildGapRow(TimesheetDayRow row)
        {
            var model = new TimesheetEntryRowViewModel
            {
                Key = "gap|" + row.Start.Ticks,
                IsGap = true,
                Start = row.Start,
                End = row.End,
                Minutes = row.Minutes,
                TimeRange = FormatRange(row.Start, row.End),
                Title = "Unaccounted",
                Duration = FormatSpan(row.Minutes),
                Accent = AccentFor(null)
            };
            model.RefreshSignature();
            return model;
        }

        /// <summary>
        /// Builds the table row for a real segment, recording the fields that MarkMergeableGaps and
        /// the edit button depend on.
        /// </summary>
        private static TimesheetEntryRowViewModel BuildEntryRow(TimesheetDayRow row)
        {
            var segment = row.Segment;
            // The category colour chip. A blank category yields the shared transparent brush with
            // a default border.
            var indicator = ResolveCategoryIndicator(segment.PrimaryCategory);

            var isMeasured = segment.Flags.HasFlag(TimesheetSegmentFlags.ActualLog);
            // Only a segment with a work-log entry has a task record to edit.
            var isWorkLog = segment.Flags.HasFlag(TimesheetSegmentFlags.ActualLog);
            // All-day rows show "All day" instead of a time range, carry no duration text, and are
            // never merge targets.
            var isAllDay = segment.Flags.HasFlag(TimesheetSegmentFlags.AllDay);
            var entryRow = new TimesheetEntryRowViewModel
            {
                Key = "seg|" + (string.IsNullOrEmpty(segment.Id) ? row.Start.Ticks + "|" + segment.Title : segment.Id),
                IsGap = false,
                SegmentType = segment.Type,
                IsDerived = segment.Flags.HasFlag(TimesheetSegmentFlags.ExtraTime),
                SourceTitle = string.IsNullOrWhiteSpace(segment.Title) ? "(untitled)" : segment.Title.Trim(),
                SourceCategory = string.IsNullOrWhiteSpace(segment.PrimaryCategory) ? null : segment.PrimaryCategory,
                Start = row.Start,
                End = row.End,
                Minutes = row.Minutes,
                TimeRange = isAllDay ? "All day" : FormatRange(row.Start, row.End),
                IsAllDay = isAllDay,
                Title = string.IsNullOrWhiteSpace(segment.Title) ? "(untitled)" : segment.Title,
                WorkLogId = isWorkLog ? segment.Id : null,
                EditVisibility = isWorkLog ? Visibility.Visible : Visibility.Collapsed,
                Duration = isAllDay ? string.Empty : FormatSpan(row.Minutes),
                TypeLabel = FormatSegmentTypeLabel(segment),
                Category = string.IsNullOrWhiteSpace(segment.PrimaryCategory) ? string.Empty : segment.PrimaryCategory,
                CategoryBrush = indicator.Background,
                CategoryBorderBrush = indicator.Border,
                CategoryForeground = CategoryBrushHelper.ForegroundOn(indicator.Background),
                Accent = AccentFor(segment.Type),
                IsMeasured = isMeasured,
                MeasuredVisibility = isMeasured ? Visibility.Visible : Visibility.Collapsed,
                OverlapVisibility = segment.Flags.HasFlag(TimesheetSegmentFlags.Overlap) ? Visibility.Visible : Visibility.Collapsed
            };
            // Computed after every field is set, so the signature reflects the whole row.
            entryRow.RefreshSignature();
            return entryRow;
        }

        /// <summary>
        /// Lays each listed row onto the day strip as fractions of the shape's span. Example: a
        /// shape from 09:00 to 17:00 spans 480 minutes, so a 60-minute row starting at 10:00 gets
        /// offset 60/480 = 0.125 and extent 0.125.
        /// </summary>
        private void ApplyStripBands(TimesheetDayShape shape)
        {
            StripBands.Clear();
            var span = (shape.End - shape.Start).TotalMinutes;
            // A zero or negative span would divide by zero or invert the bands, so the strip is
            // left empty.
            if (span <= 0)
            {
                return;
            }

            foreach (var row in shape.Rows)
            {
                // Rows marked as listed only appear in the table but take no space on the strip.
                if (row.IsListedOnly)
                {
                    continue;
                }

                var offset = (row.Start - shape.Start).TotalMinutes / span;
                var extent = row.Minutes / span;

                StripBands.Add(new TimesheetStripBandViewModel
                {
                    Offset = Math.Max(0d, Math.Min(1d, offset)),
                    Extent = Math.Max(0d, Math.Min(1d, extent)),
                    IsGap = row.Kind == TimesheetDayRowKind.Gap,
                    Fill = row.Kind == TimesheetDayRowKind.Gap ? GapFill : AccentFor(row.Segment.Type),
                    Start = row.Start,
                    End = row.End,
                    Description = row.Kind == TimesheetDayRowKind.Gap
                        ? FormatRange(row.Start, row.End) + " · unaccounted"
                        : FormatRange(row.Start, row.End) + " · " + row.Segment.Title
                });
            }
        }

        /// <summary>
        /// One total row for each category with positive minutes, in a fixed order. Buffer minutes
        /// are not among them. Each row's Share is its part of the tracked total, used for its bar.
        /// </summary>
        private void ApplyTotals(TimesheetDayResult result)
        {
            TotalRows.Clear();
            var summary = result?.Summary;
            if (summary == null)
            {
                return;
            }

            // A floor of 1 avoids dividing by zero when nothing was tracked. Example: 240 tracked
            // minutes and 90 meeting minutes give a Share of 0.375.
            var tracked = Math.Max(1, summary.TotalTrackedMinutes);
            void Add(string label, int minutes, TimesheetSegmentType type)
            {
                if (minutes <= 0)
                {
                    return;
                }

                TotalRows.Add(new TimesheetTotalRowViewModel
                {
                    Label = label,
                    Minutes = minutes,
                    Duration = FormatSpan(minutes),
                    Accent = AccentFor(type),
                    Share = Math.Min(1d, minutes / (double)tracked)
                });
            }

            Add("Tasks", summary.TaskMinutes, TimesheetSegmentType.TaskWork);
            Add("Email", summary.EmailMinutes, TimesheetSegmentType.EmailProcessing);
            Add("Planning", summary.PlanningMinutes, TimesheetSegmentType.Planning);
            Add("Meetings", summary.MeetingMinutes, TimesheetSegmentType.Meeting);
            Add("Lunch", summary.LunchMinutes, TimesheetSegmentType.Lunch);
            Add("Commute", summary.CommuteMinutes, TimesheetSegmentType.Commute);
            Add("Out of office", summary.OutOfOfficeMinutes, TimesheetSegmentType.OutOfOffice);
            Add("Checkpoints", summary.CheckpointMinutes, TimesheetSegmentType.Checkpoint);
            Add("Other", summary.OtherMinutes, TimesheetSegmentType.Other);
        }

        /// <summary>
        /// The day label comes from SelectedDate rather than from the result. This matches because
        /// both loaders build the result for the captured SelectedDate. Example: 0 tracked minutes
        /// reads "nothing recorded yet", and 75 unallocated minutes reads "1h 15m unaccounted".
        /// </summary>
        private void ApplyHeadline(TimesheetDayResult result)
        {
            HeadlineDayText = DescribeDay(SelectedDate);
            var tracked = result?.Summary?.TotalTrackedMinutes ?? 0;
            HeadlineTrackedText = tracked > 0 ? FormatSpan(tracked) + " tracked" : "nothing recorded yet";

            var unallocated = result?.Summary?.UnallocatedMinutes ?? 0;
            HasUnaccountedTime = unallocated > 0;
            UnaccountedSummaryText = unallocated > 0 ? FormatSpan(unallocated) + " unaccounted" : "all accounted for";

            OnPropertyChanged(nameof(HeadlineDayText));
            OnPropertyChanged(nameof(HeadlineTrackedText));
            OnPropertyChanged(nameof(UnaccountedSummaryText));
            OnPropertyChanged(nameof(HasUnaccountedTime));
        }

        /// <summary>Drops the cached day after something the log recorded changed.</summary>
        public void InvalidateDay(DateTime date)
        {
            // Removes the day's entries under every option combination. The keys are copied with
            // ToList first because removing from a dictionary while enumerating its Keys throws.
            // The screen is not reloaded here.
            var day = date.Date;
            foreach (var key in _cache.Keys.Where(k => k.Date == day).ToList())
            {
                _cache.Remove(key);
            }
        }

        /// <summary>
        /// Compact duration for headlines and totals. For example, 45 gives "45m", 120 gives "2h",
        /// 135 gives "2h 15m", and a negative value is clamped to "0m".
        /// </summary>
        internal static string FormatSpan(int minutes)
        {
            minutes = Math.Max(0, minutes);
            var hours = minutes / 60;
            var remainder = minutes % 60;
            if (hours == 0)
            {
                return $"{remainder}m";
            }

            return remainder == 0 ? $"{hours}h" : $"{hours}h {remainder}m";
        }

        /// <summary>
        /// 24-hour times joined by an en dash, for example "09:05–10:30".
        /// </summary>
        private static string FormatRange(DateTime start, DateTime end) => $"{start:HH:mm}–{end:HH:mm}";

        /// <summary>
        /// The three days around today get relative names. Other days use the current culture's day
        /// and month names, with the year added only when it differs from the current year.
        /// </summary>
        private static string DescribeDay(DateTime date)
        {
            var day = date.Date;
            if (day == DateTime.Today) return "Today";
            if (day == DateTime.Today.AddDays(-1)) return "Yesterday";
            if (day == DateTime.Today.AddDays(1)) return "Tomorrow";
            return day.Year == DateTime.Today.Year
                ? day.ToString("dddd d MMMM")
                : day.ToString("dddd d MMMM yyyy");
        }

        /// <summary>
        /// Maps a segment type to its shared brush. A null type or one without a case, such as the
        /// gap row's, gets the gap colour.
        /// </summary>
        private static Brush AccentFor(TimesheetSegmentType? type)
        {
            switch (type)
            {
                case TimesheetSegmentType.TaskWork:
                    return TaskFill;
                case TimesheetSegmentType.EmailProcessing:
                    return EmailFill;
                case TimesheetSegmentType.Planning:
                    return PlanningFill;
                case TimesheetSegmentType.Meeting:
                    return MeetingFill;
                case TimesheetSegmentType.Lunch:
                    return LunchFill;
                case TimesheetSegmentType.Commute:
                    return CommuteFill;
                case TimesheetSegmentType.Checkpoint:
                    return CheckpointFill;
                case TimesheetSegmentType.Buffer:
                    return BufferFill;
                case TimesheetSegmentType.Other:
                    return OtherFill;
                case TimesheetSegmentType.OutOfOffice:
                    return OutOfOfficeFill;
                default:
                    return GapFill;
            }
        }

        // Frozen brushes so the dense strip and total bars do not mint brush objects per bind.
        private static Brush Frozen(string colour)
        {
            // ColorConverter throws on a colour string it cannot parse, and these brushes are
            // created in static field initialisers. A bad value would therefore fail the type's
            // initialisation. Freezing makes each brush read-only and shareable across threads.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
            brush.Freeze();
            return brush;
        }

        private static readonly Brush TaskFill = Frozen("#FF3F8F5C");
        private static readonly Brush EmailFill = Frozen("#FF6B5BA6");
        private static readonly Brush PlanningFill = Frozen("#FF4C8C8C");
        private static readonly Brush MeetingFill = Frozen("#FF2F6FEB");
        private static readonly Brush LunchFill = Frozen("#FFD9A441");
        private static readonly Brush CommuteFill = Frozen("#FF7E8896");
        private static readonly Brush CheckpointFill = Frozen("#FF4FA3C7");
        private static readonly Brush BufferFill = Frozen("#FFC3C9D1");
        private static readonly Brush OtherFill = Frozen("#FFA7AEB8");
        private static readonly Brush OutOfOfficeFill = Frozen("#FF8FA3BF");
        private static readonly Brush GapFill = Frozen("#FFE0B980");

        /// <summary>
        /// These collections are get-only, so bindings keep one instance while their contents are
        /// cleared and refilled.
        /// </summary>
        public ObservableCollection<TimesheetEntryRowViewModel> EntryRows { get; } = new ObservableCollection<TimesheetEntryRowViewModel>();
        public ObservableCollection<TimesheetStripBandViewModel> StripBands { get; } = new ObservableCollection<TimesheetStripBandViewModel>();
        public ObservableCollection<TimesheetTotalRowViewModel> TotalRows { get; } = new ObservableCollection<TimesheetTotalRowViewModel>();
        public ObservableCollection<TimesheetAccountOption> Accounts { get; } = new ObservableCollection<TimesheetAccountOption>();

        public string HeadlineDayText { get; private set; } = string.Empty;
        public string HeadlineTrackedText { get; private set; } = string.Empty;
        public string UnaccountedSummaryText { get; private set; } = string.Empty;

        /// <summary>
        /// Only accounts that are enabled and have an entry id become options.
        /// </summary>
        void AddAccount(bool exists, string entryId, string name, TimesheetAccountSlot slot)
        {
            if (!exists || string.IsNullOrWhiteSpace(entryId))
            {
                return;
            }

            Accounts.Add(new TimesheetAccountOption(entryId, name, slot));
        }

        /// <summary>
        /// One result per date-and-options key. LoadDayAsync and RefreshDayAsync write to it, and
        /// only InvalidateDay removes entries.
        /// </summary>
        private readonly Dictionary<CacheKey, TimesheetDayResult> _cache = new Dictionary<CacheKey, TimesheetDayResult>();
        /// <summary>
        /// Both loaders claim the same "day" slot. Whichever starts later makes the earlier one's
        /// result stale, so it is cached but not shown.
        /// </summary>
        private readonly RenderGate _renderGate = new RenderGate("Timesheet");

        /// <summary>
        /// Selects the today date, the entries view and the chronological export before building
        /// the account list. No load starts here, so the first LoadDayAsync has to come from the
        /// caller.
        /// </summary>
        public TimesheetViewModel()
        {
            _service = new TimesheetService(null);
            _selectedDate = DateTime.Today;
            _selectedView = TimesheetViewKind.Entries;
            _selectedExportFormat = TimesheetExportFormat.ChronologicalText;
            BuildAccountOptions();
            TimelineEntries = new ObservableCollection<TimesheetTimelineEntryViewModel>();
            TaskRows = new ObservableCollection<TimesheetTaskRowViewModel>();
            MeetingRows = new ObservableCollection<TimesheetMeetingRowViewModel>();
            CategoryRows = new ObservableCollection<TimesheetCategoryRowViewModel>();
            CategoryGroups = new ObservableCollection<TimesheetCategoryGroupViewModel>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<TimesheetTimelineEntryViewModel> TimelineEntries { get; }
        public ObservableCollection<TimesheetTaskRowViewModel> TaskRows { get; }
        public ObservableCollection<TimesheetMeetingRowViewModel> MeetingRows { get; }
        public ObservableCollection<TimesheetCategoryRowViewModel> CategoryRows { get; }
        public ObservableCollection<TimesheetCategoryGroupViewModel> CategoryGroups { get; }

        /// <summary>
        /// Stored as midnight, so picking the same day at a different time is not a change. This
        /// load does not force a rebuild, so a cached result for the same options is applied
        /// directly.
        /// </summary>
        public DateTime SelectedDate
        {
            get => _selectedDate;
            set
            {
                var normalized = value.Date;
                if (_selectedDate != normalized)
                {
                    _selectedDate = normalized;
                    OnPropertyChanged();
                    LoadDayAsync();
                }
            }
        }

        /// <summary>
        /// Only the view flags are notified. Every view's collection is already filled on each
        /// apply, so switching views needs no rebuild. The view also decides the copy format used
        /// by CopySelectedViewToClipboard.
        /// </summary>
        public TimesheetViewKind SelectedView
        {
            get => _selectedView;
            set
            {
                if (_selectedView != value)
                {
                    _selectedView = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsEntriesView));
                    OnPropertyChanged(nameof(IsTimelineView));
                    OnPropertyChanged(nameof(IsTasksView));
                    OnPropertyChanged(nameof(IsMeetingsView));
                    OnPropertyChanged(nameof(IsCategoriesView));
                    OnPropertyChanged(nameof(IsCategoryItemsView));
                }
            }
        }

        public bool IsEntriesView => SelectedView == TimesheetViewKind.Entries;
        public bool IsTimelineView => SelectedView == TimesheetViewKind.Timeline;
        public bool IsTasksView => SelectedView == TimesheetViewKind.Tasks;
        public bool IsMeetingsView => SelectedView == TimesheetViewKind.Meetings;
        public bool IsCategoriesView => SelectedView == TimesheetViewKind.Categories;
        public bool IsCategoryItemsView => SelectedView == TimesheetViewKind.CategoryItems;

        /// <summary>
        /// Regenerates the preview from the result already held. The day is not rebuilt.
        /// </summary>
        public TimesheetExportFormat SelectedExportFormat
        {
            get => _selectedExportFormat;
            set
            {
                if (_selectedExportFormat != value)
                {
                    _selectedExportFormat = value;
                    OnPropertyChanged();
                    RefreshExportPreview();
                }
            }
        }

        /// <summary>
        /// Unlike ApplySelectedAccountFlags, setting this property directly starts a forced reload,
        /// as do the secondary and personal flags below.
        /// </summary>
        public bool IncludePrimaryAccount
        {
            get => _includePrimaryAccount;
            set
            {
                if (_includePrimaryAccount != value)
                {
                    _includePrimaryAccount = value;
                    OnPropertyChanged();
                    LoadDayAsync(forceReload: true);
                }
            }
        }

        public bool IncludeSecondaryAccount
        {
            get => _includeSecondaryAccount;
            set
            {
                if (_includeSecondaryAccount != value)
                {
                    _includeSecondaryAccount = value;
                    OnPropertyChanged();
                    LoadDayAsync(forceReload: true);
                }
            }
        }

        public bool IncludePersonalAccount
        {
            get => _includePersonalAccount;
            set
            {
                if (_includePersonalAccount != value)
                {
                    _includePersonalAccount = value;
                    OnPropertyChanged();
                    LoadDayAsync(forceReload: true);
                }
            }
        }

        /// <summary>
        /// An account counts only when its use setting is on and its entry id is not blank, the
        /// same test AddAccount applies.
        /// </summary>
        public bool HasPrimaryAccount => MyPACore.Properties.Settings.Default.UsePrimaryAccount && !string.IsNullOrWhiteSpace(MyPACore.Properties.Settings.Default.PrimaryAccountEntryId);
        public bool HasSecondaryAccount => MyPACore.Properties.Settings.Default.UseSecondaryAccount && !string.IsNullOrWhiteSpace(MyPACore.Properties.Settings.Default.SecondaryAccountEntryId);
        public bool HasPersonalAccount => MyPACore.Properties.Settings.Default.UsePersonalAccount && !string.IsNullOrWhiteSpace(MyPACore.Properties.Settings.Default.PersonalAccountEntryId);
        /// <summary>
        /// Re-sorts the task rows from _currentResult without building the day again.
        /// </summary>
        public bool SortTasksByDuration
        {
            get => _sortTasksByDuration;
            set
            {
                if (_sortTasksByDuration != value)
                {
                    _sortTasksByDuration = value;
                    OnPropertyChanged();
                    ApplyTaskRows();
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged();
                }
            }
        }

        public string CopyPreviewText
        {
            get => _copyPreviewText;
            private set
            {
                if (_copyPreviewText != value)
                {
                    _copyPreviewText = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Set together in ApplySummary, which raises their change notifications by hand.
        /// </summary>
        public string SummaryText { get; private set; }
        public string UnallocatedText { get; private set; }
        public string OverlapText { get; private set; }
        public string MeetingsTotalText { get; private set; }
        public string TasksTotalText { get; private set; }
        public string LunchTotalText { get; private set; }
        public string CheckpointsTotalText { get; private set; }
        public string CommuteTotalText { get; private set; }
        public string BufferTotalText { get; private set; }

        /// <summary>
        /// Does nothing when today is already selected, because the SelectedDate setter ignores an
        /// unchanged day.
        /// </summary>
        public void SelectToday() => SelectedDate = DateTime.Today;

        public void SelectYesterday() => SelectedDate = DateTime.Today.AddDays(-1);

        /// <summary>
        /// async void, so callers do not wait for it; a failed build is logged here. The render
        /// gate claim comes first, so a later load makes this one stale, and a stale result is
        /// cached but not shown. A cache hit is applied directly unless forceReload is set.
        /// IsLoading is cleared even for a stale or failed load, which can hide the indicator while
        /// a newer load is still running.
        /// </summary>
        public async void LoadDayAsync(bool forceReload = false)
        {
            // Starts a load for the selected day and options, as described in the summary above.
            var token = _renderGate.Claim("day");
            NotifyWorkLogAvailability();
            IsLoading = true;
            try
            {
                // The date and options are captured before any await, so the build and its cache
                // key use the same inputs even if the selection changes while the build runs.
                var date = SelectedDate;
                var options = BuildFilterOptions();
                var key = new CacheKey(date, options);

                // A cache hit is applied synchronously with nothing awaited, so no staleness check
                // is needed, and the finally block still clears IsLoading.
                if (!forceReload && _cache.TryGetValue(key, out var cached))
                {
                    ApplyResult(cached);
                    return;
                }

                // BuildDay runs off the UI thread. The continuation resumes on the captured WPF
                // context, so the collections below are updated on the UI thread.
                var result = await Task.Run(() => _service.BuildDay(date, options));
                // The result is cached before the staleness check, so a superseded build can still
                // serve a later request for the same key.
                _cache[key] = result;

                if (!_renderGate.IsCurrent(token, "day", $"for {date:d}"))
                {
                    return;
                }

                ApplyResult(result);
            }
            catch (Exception ex)
            {
                Logger.LogError("Time Log: could not load the day.", ex);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Updates the rows already on screen instead of replacing them, so a refresh does not
        /// scroll back to the top or clear a copy the user has just made.
        /// </summary>
        public async void RefreshDayAsync()
        {
            // Always builds anew without reading the cache and never touches IsLoading. A failed
            // build is logged, and the screen keeps what it had.
            var token = _renderGate.Claim("day");
            NotifyWorkLogAvailability();

            var date = SelectedDate;
            var options = BuildFilterOptions();
            var key = new CacheKey(date, options);
            // One stopwatch times both the build alone and the whole refresh, for the log line at
            // the end.
            var stopwatch = Stopwatch.StartNew();

            TimesheetDayResult result;
            long building;
            try
            {
                result = await Task.Run(() => _service.BuildDay(date, options));
                building = stopwatch.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Time Log: could not refresh {date:d}.", ex);
                return;
            }

            _cache[key] = result;

            if (!_renderGate.IsCurrent(token, "day", $"for {date:d}"))
            {
                return;
            }

            // Applied in place, so ReconcileRows keeps unchanged entry rows. The other views are
            // still rebuilt.
            ApplyResult(result, inPlace: true);

            Logger.LogVerbose(
                $"Time Log: {date:d} refreshed in {stopwatch.ElapsedMilliseconds}ms " +
                $"({building}ms building the day).");
        }

        /// <summary>
        /// Copies the preview text already built for SelectedExportFormat, so nothing is built
        /// here. Clipboard.SetText can throw when another process holds the clipboard, and that
        /// case shows a warning instead.
        /// </summary>
        public void CopySelectedExportToClipboard()
        {
            if (_currentResult == null)
            {
                return;
            }

            var text = CopyPreviewText;
            try
            {
                Clipboard.SetText(text ?? string.Empty);
            }
            catch
            {
                MessageBox.Show(
                    "Unable to copy time log data to the clipboard.",
                    "Time Log",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds a fresh export in the format tied to the current view, which can differ from
        /// SelectedExportFormat and the preview.
        /// </summary>
        public void CopySelectedViewToClipboard()
        {
            if (_currentResult == null)
            {
                return;
            }

            // Pair the current view with the matching export format.
            var selectedFormat = ResolveExportFormatForView();
            var text = TimesheetExportBuilder.BuildExport(_currentResult, selectedFormat);

            try
            {
                Clipboard.SetText(text ?? string.Empty);
            }
            catch
            {
                MessageBox.Show(
                    "Unable to copy time log data to the clipboard.",
                    "Time Log",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private TimesheetFilterOptions BuildFilterOptions()
        {
            // Settings are read on every call, so a settings change takes effect at the next load
            // and, through the cache key, does not reuse an older result.
            var settings = TimesheetSettings.FromSettings(MyPACore.Properties.Settings.Default);
            var options = TimesheetFilterOptions.FromSettings(settings);

            // Buffer time is always shown in the log.
            options.IncludeBuffer = true;

            // The current include flags go into the options and the key. After an account
            // selection, at most one of them is true.
            options.IncludePrimaryAccount = IncludePrimaryAccount;
            options.IncludeSecondaryAccount = IncludeSecondaryAccount;
            options.IncludePersonalAccount = IncludePersonalAccount;

            // Working hours come from the selected account's own schedule for the day.
            var (start, end) = TimesheetWorkingHours.ForDay(
                TimesheetWorkingHours.ArrayFor(MyPACore.Properties.Settings.Default, SelectedAccount?.EntryId),
                SelectedDate);
            options.WorkdayStart = start;
            options.WorkdayEnd = end;

            return options;
        }

        private void ApplyResult(TimesheetDayResult result, bool inPlace = false)
        {
            // Set first because RefreshExportPreview reads _currentResult rather than its
            // argument.
            _currentResult = result;
            // Entries are applied first, and DayApplied is raised inside this call. Listeners
            // therefore run while the timeline, task, meeting and category collections still hold
            // the previous result.
            ApplyEntries(result, inPlace: inPlace);
            ApplyTimeline(result);
            ApplyTaskRows(result);
            ApplyMeetingRows(result);
            ApplyCategoryRows(result);
            ApplyCategoryGroups(result);
            ApplySummary(result);
            RefreshExportPreview();
        }

        private void ApplyTimeline(TimesheetDayResult result)
        {
            TimelineEntries.Clear();
            // Ordered by start time, then by title ignoring case. A null Segments list yields an
            // empty timeline.
            foreach (var segment in result.Segments?.OrderBy(s => s.Start).ThenBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase) ?? Enumerable.Empty<TimesheetSegment>())
            {
                var categoryIndicator = ResolveCategoryIndicator(segment.PrimaryCategory);
                TimelineEntries.Add(new TimesheetTimelineEntryViewModel
                {
                    TypeLabel = FormatSegmentTypeLabel(segment),
                    Title = segment.Title,
                    TimeRange = segment.Flags.HasFlag(TimesheetSegmentFlags.AllDay)
                        ? "All day"
                        : $"{segment.Start:HH:mm}–{segment.End:HH:mm}",
                    IsAllDay = segment.Flags.HasFlag(TimesheetSegmentFlags.AllDay),
                    Duration = segment.Flags.HasFlag(TimesheetSegmentFlags.AllDay) ? string.Empty : FormatDuration(segment.DurationMinutes),
                    Category = FormatCategory(segment.PrimaryCategory),
                    CategoryBrush = categoryIndicator.Background,
                    CategoryBorderBrush = categoryIndicator.Border,
                    HasOverlap = segment.Flags.HasFlag(TimesheetSegmentFlags.Overlap)
                });
            }
        }

        /// <summary>
        /// The optional argument lets the sort toggle reapply the held result. The two orders are:
        /// longest first, then by title; or by displayed category (blank sorts as "Uncategorised"),
        /// then by title. Example: by duration, a 90-minute task comes before a 30-minute one.
        /// </summary>
        private void ApplyTaskRows(TimesheetDayResult result = null)
        {
            result = result ?? _currentResult;

            TaskRows.Clear();
            var summaries = result?.TaskSummaries ?? Array.Empty<TimesheetTaskSummary>();

            IEnumerable<TimesheetTaskSummary> ordered = SortTasksByDuration
                ? summaries.OrderByDescending(t => t.TotalMinutes).ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase)
                : summaries.OrderBy(t => FormatCategory(t.PrimaryCategory), StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase);

            foreach (var task in ordered)
            {
                var categoryIndicator = ResolveCategoryIndicator(task.PrimaryCategory);
                TaskRows.Add(new TimesheetTaskRowViewModel
                {
                    Title = task.Title,
                    Duration = FormatDuration(task.TotalMinutes),
                    DurationMinutes = task.TotalMinutes,
                    SlotCount = task.SlotCount,
                    PrimaryCategory = FormatCategory(task.PrimaryCategory),
                    CategoryBrush = categoryIndicator.Background,
                    CategoryBorderBrush = categoryIndicator.Border
                });
            }
        }

        private void ApplyCategoryRows(TimesheetDayResult result)
        {
            CategoryRows.Clear();
            // Sorted by the displayed name, so blank categories sort as "Uncategorised".
            foreach (var categorySummary in result.CategorySummaries?.OrderBy(c => FormatCategory(c.Category), StringComparer.CurrentCultureIgnoreCase) ?? Enumerable.Empty<TimesheetCategorySummary>())
            {
                var indicator = ResolveCategoryIndicator(categorySummary.Category);
                CategoryRows.Add(new TimesheetCategoryRowViewModel
                {
                    Category = FormatCategory(categorySummary.Category),
                    CategoryFontStyle = CategoryStyle(categorySummary.Category),
                    Duration = FormatDuration(categorySummary.TotalMinutes),
                    CategoryBrush = indicator.Background,
                    CategoryBorderBrush = indicator.Border
                });
            }

            // Append special non-task entries that are significant but don't have tasks
            if (result?.Summary != null)
            {
                AddSpecialCategoryRow("Checkpoints", result.Summary.CheckpointMinutes);
                AddSpecialCategoryRow("Lunch", result.Summary.LunchMinutes);
            }
        }

        private void ApplyMeetingRows(TimesheetDayResult result)
        {
            MeetingRows.Clear();
            // Ordered by displayed category, then by start time, then by title.
            foreach (var meeting in (result?.MeetingSummaries ?? Array.Empty<TimesheetMeetingSummary>())
                .OrderBy(m => FormatCategory(m.PrimaryCategory), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(m => m.Start)
                .ThenBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase))
            {
                var categoryIndicator = ResolveCategoryIndicator(meeting.PrimaryCategory);
                MeetingRows.Add(new TimesheetMeetingRowViewModel
                {
                    Title = meeting.Title,
                    Duration = FormatDuration(meeting.TotalMinutes),
                    DurationMinutes = meeting.TotalMinutes,
                    PrimaryCategory = FormatCategory(meeting.PrimaryCategory),
                    CategoryBrush = categoryIndicator.Background,
                    CategoryBorderBrush = categoryIndicator.Border,
                    TypeLabel = FormatMeetingTypeLabel(meeting.IsExternalMeeting, meeting.IsInPersonMeeting)
                });
            }
        }

        private void ApplyCategoryGroups(TimesheetDayResult result)
        {
            CategoryGroups.Clear();
            var categoryItemSummaries = result.CategoryItemSummaries;
            // Categories are grouped ignoring case, and each group's key is the first spelling
            // met. For example, items in "Admin" (30 minutes) and "admin" (15 minutes) form one
            // "Admin" group showing "0:45".
            var grouped = categoryItemSummaries?
                .GroupBy(i => i.Category, StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase) ?? Enumerable.Empty<IGrouping<string, TimesheetCategoryItemSummary>>();
            foreach (var categoryGroup in grouped)
            {
                var categoryIndicator = ResolveCategoryIndicator(categoryGroup.Key);
                // Within a group, items are ordered by minutes (largest first), then by title.
                var items = categoryGroup.OrderByDescending(i => i.Minutes)
                    .ThenBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase)
                    .Select(i => new TimesheetCategoryItemRowViewModel
                    {
                        ItemType = i.ItemType,
                        Title = i.Title,
                        Duration = FormatDuration(i.Minutes)
                    })
                    .ToList();

                CategoryGroups.Add(new TimesheetCategoryGroupViewModel
                {
                    Category = FormatCategory(categoryGroup.Key),
                    CategoryFontStyle = CategoryStyle(categoryGroup.Key),
                    Duration = FormatDuration(categoryGroup.Sum(i => i.Minutes)),
                    Items = items,
                    CategoryBrush = categoryIndicator.Background,
                    CategoryBorderBrush = categoryIndicator.Border
                });
            }
        }

        /// <summary>
        /// With no summary, every text is blanked. Otherwise Commute and Buffer appear only when
        /// positive, while the other totals show even at "0:00". Notifications are raised in both
        /// cases.
        /// </summary>
        private void ApplySummary(TimesheetDayResult result)
        {
            if (result?.Summary == null)
            {
                SummaryText = string.Empty;
                UnallocatedText = string.Empty;
                OverlapText = string.Empty;
                MeetingsTotalText = string.Empty;
                TasksTotalText = string.Empty;
                LunchTotalText = string.Empty;
                CheckpointsTotalText = string.Empty;
                CommuteTotalText = string.Empty;
                BufferTotalText = string.Empty;
            }
            else
            {
                SummaryText = "Total Tracked: " + FormatDuration(result.Summary.TotalTrackedMinutes);
                MeetingsTotalText = "Meetings: " + FormatDuration(result.Summary.MeetingMinutes);
                TasksTotalText = "Tasks: " + FormatDuration(result.Summary.TaskMinutes);
                LunchTotalText = "Lunch: " + FormatDuration(result.Summary.LunchMinutes);
                CheckpointsTotalText = "Checkpoints: " + FormatDuration(result.Summary.CheckpointMinutes);
                CommuteTotalText = result.Summary.CommuteMinutes > 0 ? "Commute: " + FormatDuration(result.Summary.CommuteMinutes) : string.Empty;
                BufferTotalText = result.Summary.BufferMinutes > 0 ? "Buffer: " + FormatDuration(result.Summary.BufferMinutes) : string.Empty;
                UnallocatedText = "Unallocated: " + FormatDuration(result.Summary.UnallocatedMinutes);
                OverlapText = "Overlap: " + FormatDuration(result.Summary.OverlapMinutes);
            }
            OnPropertyChanged(nameof(SummaryText));
            OnPropertyChanged(nameof(MeetingsTotalText));
            OnPropertyChanged(nameof(TasksTotalText));
            OnPropertyChanged(nameof(LunchTotalText));
            OnPropertyChanged(nameof(CheckpointsTotalText));
            OnPropertyChanged(nameof(CommuteTotalText));
            OnPropertyChanged(nameof(BufferTotalText));
            OnPropertyChanged(nameof(UnallocatedText));
            OnPropertyChanged(nameof(OverlapText));
        }

        /// <summary>
        /// Cleared when no result is held. Otherwise rebuilt from the held result in the selected
        /// export format.
        /// </summary>
        private void RefreshExportPreview()
        {
            if (_currentResult == null)
            {
                CopyPreviewText = string.Empty;
                return;
            }

            CopyPreviewText = TimesheetExportBuilder.BuildExport(_currentResult, SelectedExportFormat);
        }

        /// <summary>
        /// Clock-style duration for the tables. For example, 135 gives "2:15", 5 gives "0:05", and
        /// a negative value gives "0:00".
        /// </summary>
        private static string FormatDuration(int minutes)
        {
            minutes = Math.Max(0, minutes);
            var hours = minutes / 60;
            var mins = minutes % 60;
            return $"{hours}:{mins:D2}";
        }

        /// <summary>
        /// Used both for display and as a sort key, so blank categories group and sort under one
        /// label.
        /// </summary>
        private static string FormatCategory(string category)
        {
            return string.IsNullOrWhiteSpace(category) ? "Uncategorised" : category;
        }

        /// <summary>
        /// Italic marks the "Uncategorised" placeholder, matching FormatCategory's blank test.
        /// </summary>
        private static FontStyle CategoryStyle(string category)
        {
            return string.IsNullOrWhiteSpace(category) ? FontStyles.Italic : FontStyles.Normal;
        }


        /// <summary>
        /// The extra-time flag wins over the type. Meetings get an external/internal and delivery
        /// label. Any other type without an arm below, and a null segment, label as "Other".
        /// </summary>
        private static string FormatSegmentTypeLabel(TimesheetSegment segment)
        {
            if (segment != null && segment.Flags.HasFlag(TimesheetSegmentFlags.ExtraTime))
            {
                return "Meeting · extra time";
            }

            if (segment != null && segment.Type == TimesheetSegmentType.Meeting)
            {
                return FormatMeetingTypeLabel(segment.IsExternalMeeting, segment.IsInPersonMeeting);
            }

            return segment?.Type switch
            {
                TimesheetSegmentType.TaskWork => "Task",
                TimesheetSegmentType.Meeting => "Meeting",
                TimesheetSegmentType.Checkpoint => "Checkpoint",
                TimesheetSegmentType.Lunch => "Lunch",
                TimesheetSegmentType.Commute => "Commute",
                TimesheetSegmentType.Buffer => "Buffer",
                TimesheetSegmentType.OutOfOffice => "Out of office",
                _ => "Other"
            };
        }

        /// <summary>
        /// For example, internal and in-person gives "Internal Meeting (In-person)".
        /// </summary>
        private static string FormatMeetingTypeLabel(bool isExternalMeeting, bool isInPersonMeeting)
        {
            var meetingCategory = isExternalMeeting ? "External" : "Internal";
            var meetingDelivery = isInPersonMeeting ? "In-person" : "Remote";
            return $"{meetingCategory} Meeting ({meetingDelivery})";
        }

        /// <summary>
        /// Uses the no-category indicator and italics, so these summary rows read like the
        /// uncategorised placeholder rather than a real category.
        /// </summary>
        private void AddSpecialCategoryRow(string categoryName, int minutes)
        {
            var indicator = ResolveCategoryIndicator(null);
            CategoryRows.Add(new TimesheetCategoryRowViewModel
            {
                Category = categoryName,
                CategoryFontStyle = FontStyles.Italic,
                Duration = FormatDuration(minutes),
                CategoryBrush = indicator.Background,
                CategoryBorderBrush = indicator.Border
            });
        }

        /// <summary>
        /// Reference equality against the shared transparent brush decides the border. That chip
        /// gets the default border so its outline stays visible, and any coloured background gets a
        /// transparent border.
        /// </summary>
        private static (Brush Background, Brush Border) ResolveCategoryIndicator(string category)
        {
            var background = CategoryBrushHelper.ResolveBrush(category);
            var border = ReferenceEquals(background, CategoryBrushHelper.TransparentCategoryBrush)
                ? CategoryBrushHelper.DefaultCategoryBorderBrush
                : Brushes.Transparent;

            return (background, border);
        }

        /// <summary>
        /// Each view maps to a fixed export format. Views that are not listed, such as timeline and
        /// meetings, copy as chronological text.
        /// </summary>
        private TimesheetExportFormat ResolveExportFormatForView()
        {
            return SelectedView switch
            {
                TimesheetViewKind.Entries => TimesheetExportFormat.DayWithGapsText,
                TimesheetViewKind.Categories => TimesheetExportFormat.CategoryTotalsTsv,
                TimesheetViewKind.CategoryItems => TimesheetExportFormat.CategoryItemsTsv,
                TimesheetViewKind.Tasks => TimesheetExportFormat.TaskTotalsTsv,
                _ => TimesheetExportFormat.ChronologicalText
            };
        }

        /// <summary>
        /// CallerMemberName fills in the property name when called from a setter with no argument.
        /// Other callers pass nameof.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
