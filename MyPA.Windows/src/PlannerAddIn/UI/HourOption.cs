/*
 * Immutable pair of an hour number and the text a list shows for that hour.
 */
using System.Windows;
using MyPA;

namespace PlannerAddIn.UI
{
	public sealed class HourOption
	{
		public HourOption(int value, string label)
		{
			this.Value = value;
			this.Label = label;
		}

		public int Value { get; }
		public string Label { get; }
	}
}
