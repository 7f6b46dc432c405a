/*
 * One selectable category entry: name and brush are fixed at construction, while a real change to
 * IsSelected raises PropertyChanged and then runs the callback passed in.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace MyPA.Contacts
{
	internal sealed class ComposeCategory : INotifyPropertyChanged
	{
		private readonly System.Action _changed;
		private bool _isSelected;

		public ComposeCategory( string name, Brush brush, bool isSelected, System.Action changed )
		{
			Name = name;
			Brush = brush;
			_isSelected = isSelected;
			_changed = changed;
		}

		public string Name { get; }

		public Brush Brush { get; }

		public bool IsSelected
		{
			get => _isSelected;
			set
			{
				// Setting the same value returns early, so neither the event nor the callback
				// fires.
				if( _isSelected == value )
				{
					return;
				}

				_isSelected = value;
				PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( IsSelected ) ) );
				_changed?.Invoke();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
