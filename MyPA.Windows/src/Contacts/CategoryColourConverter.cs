/*
 * Turns a bound category name into a brush; null, blank or non-string values get the transparent
 * category brush instead.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MyPA.Contacts
{
	internal sealed class CategoryColourConverter : IValueConverter
	{
		public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
		{
			return value is string name && !string.IsNullOrWhiteSpace( name )
				? CategoryBrushHelper.ResolveBrush( name )
				: CategoryBrushHelper.TransparentCategoryBrush;
		}

		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			// One-way only: edits on the target never reach the source.
			return Binding.DoNothing;
		}
	}
}
