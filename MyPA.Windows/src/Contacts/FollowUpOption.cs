namespace MyPA.Contacts
{
	// One moment the preview offers, in the words being used for it. The reason
	// code travels with it so choosing one does not depend on reading text back.
	internal sealed class FollowUpOption
	{
		public FollowUpOption( FollowUpWhen when, string label )
		{
			When = when;
			Label = label;
		}

		public FollowUpWhen When { get; }

		public string Label { get; }

		/// <summary>
		/// Lets a control with no template show the option by its label.
		/// </summary>
		public override string ToString() => Label;
	}
}
