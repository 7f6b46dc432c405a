/*
 * Lays out a flat list of picker cells row by row in a WPF grid, rebuilding every child, column
 * and row whenever Cells is assigned. Each non-label cell gets hover colouring and a click that
 * raises CellClicked. Static brushes hold the picker palette for other picker code to share.
 * Columns, CellWidth, CellHeight, Gap and the font sizes are read only inside Rebuild, so they
 * must be set before Cells, or Cells assigned again, to take effect.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MyPA
{
    /// <summary>
    /// A grid of picker cells (days, week numbers, hours, minutes) drawn from a list of
    /// <see cref="PickerCell"/>s, left to right and then down, in <see cref="Columns"/> columns.
    /// Setting <see cref="Cells"/> redraws it; a click on a cell that is not a label raises
    /// <see cref="CellClicked"/>. It also holds the picker colours the popups share.
    /// </summary>
    internal sealed class PickerCellGrid : Grid
    {
        public static readonly Brush Ink = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0x1F, 0x23, 0x28)));
        public static readonly Brush Muted = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(107, 116, 128)));
        public static readonly Brush Faint = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0x9A, 0xA1, 0xAB)));
        public static readonly Brush Accent = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(31, 95, 191)));
        public static readonly Brush AccentDark = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0x17, 0x46, 0x8E)));
        public static readonly Brush Hover = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0xEE, 0xF3, 0xFA)));
        public static readonly Brush Line = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0xE1, 0xE4, 0xE8)));
        public static readonly Brush Shade = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0xF4, 0xF5, 0xF7)));
        private static readonly Brush SelectedFill = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0xE0, 0xEC, 0xFF)));

        /// <summary>
        /// Never null: the setter swaps null for an empty list, so Rebuild can count it freely.
        /// </summary>
        private IReadOnlyList<PickerCell> _cells = Array.Empty<PickerCell>();

        public int Columns { get; set; } = 7;

        /// <summary>Width of a cell; NaN shares the grid's width out between the columns.</summary>
        public double CellWidth { get; set; } = double.NaN;

        public double CellHeight { get; set; } = 30;

        /// <summary>Space between neighbouring cells.</summary>
        public double Gap { get; set; }

        public double CellFontSize { get; set; } = 13;

        public double LabelFontSize { get; set; } = 11;

        public event Action<PickerCell> CellClicked;

        public IReadOnlyList<PickerCell> Cells
        {
            get => _cells;
            set
            {
                _cells = value ?? Array.Empty<PickerCell>();
                Rebuild();
            }
        }

        private void Rebuild()
        {
            Children.Clear();
            ColumnDefinitions.Clear();
            RowDefinitions.Clear();

            // There is at least one column even when Columns is zero or negative. The row count is
            // the cell count divided by the columns, rounded up, so 31 days in 7 columns give 5
            // rows, with 3 cells in the last.
            int columns = Math.Max(1, Columns);
            int rows = (_cells.Count + columns - 1) / columns;
            for (int c = 0; c < columns; c++)
            {
                // With a fixed CellWidth, every column but the last is widened by Gap to hold the
                // cell's right margin: width 30, gap 4 and 7 columns give six columns of 34 and
                // one of 30, 234 in all. With NaN, the columns share the width equally and each
                // cell stretches to fill its column.
                ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = double.IsNaN(CellWidth)
                        ? new GridLength(1, GridUnitType.Star)
                        : new GridLength(CellWidth + (c < columns - 1 ? Gap : 0))
                });
            }
            for (int r = 0; r < rows; r++)
            {
                // Rows follow the same rule: all but the last are CellHeight plus Gap tall.
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(CellHeight + (r < rows - 1 ? Gap : 0)) });
            }

            for (int i = 0; i < _cells.Count; i++)
            {
                int column = i % columns;
                int row = i / columns;
                FrameworkElement cell = Draw(_cells[i]);
                // The gap is left on the right and below, except after the last column and row.
                cell.Margin = new Thickness(0, 0, column < columns - 1 ? Gap : 0, row < rows - 1 ? Gap : 0);
                SetColumn(cell, column);
                SetRow(cell, row);
                Children.Add(cell);
            }
        }

        private FrameworkElement Draw(PickerCell cell)
        {
            // Labels and muted cells are drawn faint even when selected; otherwise a selected cell
            // takes the dark accent, and selected or ringed cells are bold.
            var text = new TextBlock
            {
                Text = cell.Text ?? string.Empty,
                FontSize = cell.IsLabel ? LabelFontSize : CellFontSize,
                FontWeight = cell.Selected || cell.Ringed ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = cell.IsLabel || cell.Muted ? Faint : cell.Selected ? AccentDark : Ink,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            UIElement content = text;
            // A dot stacks a small accent circle under the text.
            if (cell.Dot)
            {
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(text);
                stack.Children.Add(new Ellipse { Width = 4, Height = 4, Fill = Accent, Margin = new Thickness(0, 1, 0, 0) });
                content = stack;
            }

            // Fill precedence is selected, then shaded, then framed white, else transparent; the
            // chosen fill is kept so that MouseLeave can restore it.
            Brush rest = cell.Selected ? SelectedFill : cell.Shaded ? Shade : cell.Framed ? Brushes.White : Brushes.Transparent;
            // The border shows the strongest of cursor (2 px, dark accent), ringed (1 px, accent)
            // and framed (1 px, line); a cell with none of these has no border.
            var border = new Border
            {
                Child = content,
                CornerRadius = new CornerRadius(6),
                Background = rest,
                BorderBrush = cell.Cursor ? AccentDark : cell.Ringed ? Accent : cell.Framed ? Line : null,
                BorderThickness = new Thickness(cell.Cursor ? 2 : cell.Ringed || cell.Framed ? 1 : 0),
                SnapsToDevicePixels = true,
                ToolTip = cell.Tooltip
            };
            if (!double.IsNaN(CellWidth))
            {
                border.Width = CellWidth;
            }
            border.Height = CellHeight;

            // Labels get no hand cursor, hover or click, so CellClicked is never raised for them.
            if (cell.IsLabel)
            {
                return border;
            }

            border.Cursor = Cursors.Hand;
            // Hover never repaints a selected cell, whose fill stays SelectedFill.
            border.MouseEnter += (s, e) => { if (!cell.Selected) border.Background = Hover; };
            border.MouseLeave += (s, e) => border.Background = rest;
            border.MouseLeftButtonUp += (s, e) =>
            {
                // Handled, so the release does not reach the popup or the field beneath it.
                e.Handled = true;
                CellClicked?.Invoke(cell);
            };
            return border;
        }
    }
}
