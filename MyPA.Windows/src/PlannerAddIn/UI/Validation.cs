using System;
using System.Globalization;
using System.Windows.Controls;

namespace PlannerAddIn.UI
{
	public sealed class TimeSpanValidationRule : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			DateTime dummy;
			// Accepts only the two-digit 24-hour form, whatever the culture. "09:00" passes and
			// "9:00" fails.
			return DateTime.TryParseExact((value ?? "").ToString(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dummy)
				? ValidationResult.ValidResult
				: new ValidationResult(false, "Enter time as HH:mm");
		}
	}

	public sealed class IntRangeValidationRule : ValidationRule
	{
		public int Min { get; set; }
		/// <summary>
		/// Both bounds are inclusive. Unless Max is set, only Min limits the value.
		/// </summary>
		public int Max { get; set; } = int.MaxValue;

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			int n;
			// Null or empty text fails as "Enter a number".
			if (!int.TryParse((value ?? "").ToString(), out n))
				return new ValidationResult(false, "Enter a number");
			if (n < Min || n > Max)
				return new ValidationResult(false, "Must be " + Min + "–" + Max);
			return ValidationResult.ValidResult;
		}
	}

	/// <summary>
	/// EventTitleFormat is a format string - '{0}' the subject, '{1}' the date - and a
	/// literal brace left in it throws where it's used. Checking it where it's typed
	/// catches that early.
	/// </summary>
	public sealed class TitleFormatValidationRule : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			var text = (value ?? string.Empty).ToString();
			if (string.IsNullOrWhiteSpace(text))
				return new ValidationResult(false, "Enter a title");
			try
			{
				// Format it the way the add-in does, so the same failure shows here.
				string.Format(CultureInfo.InvariantCulture, text, "subject", "date");
			}
			catch (FormatException)
			{
				return new ValidationResult(false,
					"Only {0} and {1} may appear in braces. Write a literal brace as {{ or }}.");
			}
			return ValidationResult.ValidResult;
		}
	}
}
