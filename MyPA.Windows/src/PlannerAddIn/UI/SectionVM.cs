using System.Configuration;
using System.ComponentModel;

namespace PlannerAddIn.UI
{
	/// <summary>
	/// One page of the settings list, as the nav binds it. Title and the two icon
	/// properties are what the row draws; Settings is what the page binds its
	/// properties to. IconFont says which font Icon is drawn from.
	/// </summary>
	public abstract class SectionVM : INotifyPropertyChanged
	{
		public string Icon { get; set; }
		/// <summary>
		/// Set IconFont when Icon comes from a different font.
		/// </summary>
		public string IconFont { get; set; } = "Segoe MDL2 Assets";
		public string Title { get; set; }
		public ApplicationSettingsBase Settings { get; protected set; }

		protected SectionVM(ApplicationSettingsBase s) { Settings = s; }

		/// <summary>
		/// Does nothing unless a page overrides it.
		/// </summary>
		public virtual void Refresh() { }

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnChanged(string n)
		{
			// The handler is copied first so an unsubscribe between the check and the call can't
			// leave it null.
			var h = PropertyChanged;
			if (h != null) h(this, new PropertyChangedEventArgs(n));
		}
	}
}
