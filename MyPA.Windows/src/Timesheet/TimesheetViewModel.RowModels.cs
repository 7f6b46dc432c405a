using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MyPA.Timesheet {
    /// <summary>
    /// One calendar entry row in the Entries panel, with pre-formatted display text.
    /// </summary>
    internal sealed class TimesheetEntryRowViewModel {
        /// <summary>
        /// Identifies the row across rebuilds; not part of Signature, so two rows with equal
        /// content but different keys still compare equal by Signature.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Null until RefreshSignature is first called; it is never recomputed on its own, so a
        /// property change leaves it stale until the next call.
        /// </summary>
        public string Signature { get; private set; }

        /// <summary>
        /// Call after every property is set. The joined string lets two builds of the same row be
        /// compared as one value, so a caller can tell whether anything shown has changed.
        /// </summary>
        public void RefreshSignature() {
            // The unit-separator character keeps fields apart, so "ab"+"c" and "a"+"bc" do not
            // join to the same text. Brushes enter through ToString, and the merge neighbours only
            // through their Key, so a change inside a neighbour does not alter this row's
            // signature.
            Signature = string.Join(
                "\u001f",
                new object[] {
                    IsGap,
                    WorkLogId,
                    Start.Ticks,
                    End.Ticks,
                    Minutes,
                    TimeRange,
                    IsAllDay,
                    Title,
                    Duration,
                    TypeLabel,
                    Category,
                    Accent,
                    CategoryBrush,
                    IsMeasured,
                    OverlapVisibility,
                    EditVisibility,
                    MergeUpVisibility,
                    MergeDownVisibility,
                    MergeUpTargetId,
                    MergeDownTargetId,
                    MergeUpAppointment?.Key,
                    MergeDownAppointment?.Key,
                    MergeUpToolTip,
                    MergeDownToolTip
                });
        }

        /// <summary>
        /// A gap row shows the gap template instead of the entry template; see EntryVisibility and
        /// GapVisibility.
        /// </summary>
        public bool IsGap { get; set; }

        public TimesheetSegmentType? SegmentType { get; set; }

        /// <summary>
        /// Not part of Signature; changing it alone leaves the signature unchanged.
        /// </summary>
        public bool IsDerived { get; set; }

        /// <summary>Not part of <see cref="Signature"/>.</summary>
        public string SourceTitle { get; set; }

        /// <summary>Not part of <see cref="Signature"/>.</summary>
        public string SourceCategory { get; set; }

        /// <summary>
        /// The row a merge-up action would join with; only its Key goes into Signature.
        /// </summary>
        public TimesheetEntryRowViewModel MergeUpAppointment { get; set; }

        public TimesheetEntryRowViewModel MergeDownAppointment { get; set; }

        public string MergeUpToolTip { get; set; }

        public string MergeDownToolTip { get; set; }

        public string WorkLogId { get; set; }

        public string MergeUpTargetId { get; set; }

        public string MergeDownTargetId { get; set; }

        /// <summary>
        /// Start and End enter Signature as Ticks, so the DateTimeKind does not change the
        /// signature.
        /// </summary>
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public int Minutes { get; set; }

        public string TimeRange { get; set; }

        public bool IsAllDay { get; set; }

        /// <summary>
        /// Computed from IsAllDay, so it needs no entry of its own in Signature; the same holds for
        /// TimeRangeVisibility, CategoryVisibility, EntryVisibility and GapVisibility.
        /// </summary>
        public Visibility AllDayVisibility {
            get { return IsAllDay ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility TimeRangeVisibility {
            get { return IsAllDay ? Visibility.Collapsed : Visibility.Visible; }
        }

        public string Title { get; set; }

        public string Duration { get; set; }

        public string TypeLabel { get; set; }

        public string Category { get; set; }

        public Brush CategoryBrush { get; set; }

        /// <summary>
        /// CategoryBorderBrush, CategoryForeground and MeasuredVisibility are not part of
        /// Signature; a change to them alone leaves the signature unchanged.
        /// </summary>
        public Brush CategoryBorderBrush { get; set; }

        public Brush CategoryForeground { get; set; }

        public Brush Accent { get; set; }

        public bool IsMeasured { get; set; }

        public Visibility CategoryVisibility {
            // Null, empty and whitespace-only categories all hide the chip.
            get { return string.IsNullOrWhiteSpace(Category) ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility EntryVisibility {
            get { return IsGap ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility GapVisibility {
            get { return IsGap ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// The four visibility flags start collapsed, so a row shows no merge, edit, measured or
        /// overlap marker unless a builder turns it on.
        /// </summary>
        public Visibility MergeUpVisibility { get; set; } = Visibility.Collapsed;

        public Visibility MergeDownVisibility { get; set; } = Visibility.Collapsed;

        public Visibility EditVisibility { get; set; } = Visibility.Collapsed;

        public Visibility MeasuredVisibility { get; set; } = Visibility.Collapsed;

        public Visibility OverlapVisibility { get; set; } = Visibility.Collapsed;
    }

    /// <summary>
    /// One band in the day-strip, positioned by its offset from the top of the strip and its extent.
    /// </summary>
    internal sealed class TimesheetStripBandViewModel {
        /// <summary>
        /// Offset and Extent are in the strip's own units, from the top of the strip.
        /// </summary>
        public double Offset { get; set; }

        public double Extent { get; set; }

        public bool IsGap { get; set; }

        public Brush Fill { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        /// <summary>Tooltip text for the band.</summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// One total row on the Totals tab: a label, pre-formatted duration, the raw minutes,
    /// an accent colour and its share.
    /// </summary>
    internal sealed class TimesheetTotalRowViewModel {
        public string Label { get; set; }

        public string Duration { get; set; }

        public int Minutes { get; set; }

        public Brush Accent { get; set; }

        /// <summary>
        /// Share of the whole, as consumed by a fraction-to-width binding such as
        /// FractionToWidthConverter, which clamps it to 0..1.
        /// </summary>
        public double Share { get; set; }
    }

    /// <summary>
    /// One account to offer for timesheet logging in the top-bar selector.
    /// </summary>
    internal sealed class TimesheetAccountOption {
        public TimesheetAccountOption(string entryId, string name, TimesheetAccountSlot slot) {
            EntryId = entryId;
            Name = name;
            Slot = slot;
        }

        public string EntryId { get; }

        public string Name { get; }

        public TimesheetAccountSlot Slot { get; }

        /// <summary>Shows the bare display name in the ComboBox rather than the type's default.</summary>
        public override string ToString() {
            return Name;
        }
    }

    /// <summary>
    /// One timeline row: a compact card for an entry, with pre-formatted display text.
    /// </summary>
    internal sealed class TimesheetTimelineEntryViewModel {
        public string TypeLabel { get; set; }

        public bool IsAllDay { get; set; }

        public string Title { get; set; }

        public string TimeRange { get; set; }

        public string Duration { get; set; }

        public string Category { get; set; }

        public Brush CategoryBrush { get; set; }

        public Brush CategoryBorderBrush { get; set; }

        public bool HasOverlap { get; set; }
    }

    /// <summary>
    /// One row in the Tasks tab: a task's summed work, with pre-formatted display text.
    /// </summary>
    internal sealed class TimesheetTaskRowViewModel {
        public string Title { get; set; }

        public string Duration { get; set; }

        public int DurationMinutes { get; set; }

        public int SlotCount { get; set; }

        public string PrimaryCategory { get; set; }

        /// <summary>Category badge chip background — see <see cref="PrimaryCategory"/>.</summary>
        public Brush CategoryBrush { get; set; }

        /// <summary>Category badge chip border — see <see cref="PrimaryCategory"/>.</summary>
        public Brush CategoryBorderBrush { get; set; }
    }

    /// <summary>
    /// One row in the Categories tab, with pre-formatted display text.
    /// </summary>
    internal sealed class TimesheetCategoryRowViewModel {
        public string Category { get; set; }

        public string Duration { get; set; }

        /// <summary>Category chip background.</summary>
        public Brush CategoryBrush { get; set; }

        /// <summary>Category chip border.</summary>
        public Brush CategoryBorderBrush { get; set; }

        /// <summary>
        /// Defaults to Normal, so only rows that set it show a different style.
        /// </summary>
        public FontStyle CategoryFontStyle { get; set; } = FontStyles.Normal;
    }

    /// <summary>
    /// One Category group with its individual items.
    /// </summary>
    internal sealed class TimesheetCategoryGroupViewModel {
        public string Category { get; set; }

        public string Duration { get; set; }

        /// <summary>Category chip background.</summary>
        public Brush CategoryBrush { get; set; }

        /// <summary>Category chip border.</summary>
        public Brush CategoryBorderBrush { get; set; }

        /// <summary>
        /// The group header analogue of <see cref="TimesheetCategoryRowViewModel.CategoryFontStyle"/>.
        /// </summary>
        public FontStyle CategoryFontStyle { get; set; } = FontStyles.Normal;

        /// <summary>
        /// Defaults to an empty array, so a group that sets no items still binds without a null
        /// check.
        /// </summary>
        public IReadOnlyList<TimesheetCategoryItemRowViewModel> Items { get; set; }
            = Array.Empty<TimesheetCategoryItemRowViewModel>();
    }

    /// <summary>
    /// One individual item inside a <see cref="TimesheetCategoryGroupViewModel"/>, with its
    /// own duration.
    /// </summary>
    internal sealed class TimesheetCategoryItemRowViewModel {
        public string ItemType { get; set; }

        public string Title { get; set; }

        public string Duration { get; set; }
    }

    /// <summary>
    /// One row in the Meetings tab.
    /// </summary>
    internal sealed class TimesheetMeetingRowViewModel {
        public string Title { get; set; }

        public string Duration { get; set; }

        public int DurationMinutes { get; set; }

        public string PrimaryCategory { get; set; }

        /// <summary>
        /// Category chip background — see <see cref="PrimaryCategory"/>.
        /// </summary>
        public Brush CategoryBrush { get; set; }

        /// <summary>
        /// Category chip border — see <see cref="PrimaryCategory"/>.
        /// </summary>
        public Brush CategoryBorderBrush { get; set; }

        public string TypeLabel { get; set; }
    }
}
