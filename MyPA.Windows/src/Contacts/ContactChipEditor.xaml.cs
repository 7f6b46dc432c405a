using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace MyPA.Contacts
{
	/// <summary>
	/// <para>
	///    Several people as coloured chips beside one text box, and the list of
	///    people beneath it that it suggests as they type.
	/// </para>
	///
	/// <para>
	///    Picking is a single click and keeps the keyboard in the box.
	/// </para>
	///
	/// <para>
	///    Everything that makes a choice lives in <see cref="ContactChipEditorViewModel"/>;
	///    this only turns that into placement.
	/// </para>
	/// </summary>
	public partial class ContactChipEditor : UserControl
	{
		public static readonly DependencyProperty NobodyTextProperty =
			DependencyProperty.Register(nameof(NobodyText), typeof(string), typeof(ContactChipEditor),
				new PropertyMetadata("Nobody added yet."));

		public static readonly DependencyProperty PlaceholderTextProperty =
			DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(ContactChipEditor),
				new PropertyMetadata("Add someone…"));

		public static readonly DependencyProperty InlineProperty =
			DependencyProperty.Register(nameof(Inline), typeof(bool), typeof(ContactChipEditor),
				new PropertyMetadata(false, (d, e) => ((ContactChipEditor)d).ApplyInline()));

		public static readonly DependencyProperty HasTabProperty =
			DependencyProperty.Register(nameof(HasTab), typeof(bool), typeof(ContactChipEditor), new PropertyMetadata(false));

		public static readonly DependencyProperty FirstTabProperty =
			DependencyProperty.Register(nameof(FirstTab), typeof(UIElement), typeof(ContactChipEditor), new PropertyMetadata(null));

		public static readonly DependencyProperty NextTabProperty =
			DependencyProperty.Register(nameof(NextTab), typeof(UIElement), typeof(ContactChipEditor), new PropertyMetadata(null));

		/// <summary>Whether Tab in the box leaves for <see cref="NextTab"/>, and Shift+Tab for <see cref="FirstTab"/>.</summary>
		public bool HasTab
		{
			get => (bool)GetValue(HasTabProperty);
			set => SetValue(HasTabProperty, value);
		}

		/// <summary>Where Shift+Tab goes.</summary>
		public UIElement FirstTab
		{
			get => (UIElement)GetValue(FirstTabProperty);
			set => SetValue(FirstTabProperty, value);
		}

		/// <summary>Where Tab goes.</summary>
		public UIElement NextTab
		{
			get => (UIElement)GetValue(NextTabProperty);
			set => SetValue(NextTabProperty, value);
		}

		public static readonly DependencyProperty ChipTooltipProperty =
			DependencyProperty.Register(nameof(ChipTooltip), typeof(string), typeof(ContactChipEditor),
				new PropertyMetadata(null));

		/// <summary>What a person's chip says a click on their name does; nothing when unset.</summary>
		public string ChipTooltip
		{
			get => (string)GetValue(ChipTooltipProperty);
			set => SetValue(ChipTooltipProperty, value);
		}

		/// <summary>What is shown while nobody has been added.</summary>
		public string NobodyText
		{
			get => (string)GetValue(NobodyTextProperty);
			set => SetValue(NobodyTextProperty, value);
		}

		/// <summary>
		/// The prompt in the new person's box.
		/// </summary>
		public string PlaceholderText
		{
			get => (string)GetValue(PlaceholderTextProperty);
			set => SetValue(PlaceholderTextProperty, value);
		}

		/// <summary>
		/// The compact form: the people are chips inside one bordered box with
		/// the "add someone" box at their end.
		/// </summary>
		public bool Inline
		{
			get => (bool)GetValue(InlineProperty);
			set => SetValue(InlineProperty, value);
		}

		/// <summary>
		/// Kept so Unloaded unhooks the same window that Loaded hooked.
		/// </summary>
		private Window _host;

		public ContactChipEditor()
		{
			InitializeComponent();

			// Follow the suggestions of whichever model is set.
			DataContextChanged += (s, e) =>
			{
				// Unhooking the old model stops its suggestion changes from opening this editor's
				// popup.
				if (e.OldValue is INotifyPropertyChanged old) old.PropertyChanged -= Model_PropertyChanged;
				if (e.NewValue is INotifyPropertyChanged current) current.PropertyChanged += Model_PropertyChanged;
				UpdateSuggestionsPopup();
				// ApplyInline bound the previous model's People, so a new model needs the inline
				// list rebuilt.
				if (Inline) ApplyInline();
			};

			// A click in the box between the chips goes to the query box.
			InlineBox.PreviewMouseLeftButtonDown += InlineBox_MouseLeftButtonDown;
			QueryBox.GotKeyboardFocus += (s, e) => UpdateSuggestionsPopup();
			// Deferred so the popup is judged once focus has settled, for example after a
			// suggestion click has put focus straight back in the box.
			QueryBox.LostKeyboardFocus += (s, e) => Dispatcher.BeginInvoke(
				(Action)UpdateSuggestionsPopup, System.Windows.Threading.DispatcherPriority.Input);

			// Moving the window re-places an open list of suggestions.
			Loaded += (s, e) =>
			{
				_host = Window.GetWindow(this);
				if (_host != null) _host.LocationChanged += Host_LocationChanged;
			};
			Unloaded += (s, e) =>
			{
				// StaysOpen is true, so the popup never closes by itself and would stay on screen
				// after the control is gone.
				SuggestionsPopup.IsOpen = false;
				// The window's event holds this control; unhooking here lets it go with the page.
				if (_host != null) _host.LocationChanged -= Host_LocationChanged;
				_host = null;
			};
		}

		/// <summary>
		/// Comes back to the box after a choice, so typing a name again is one
		/// key press away.
		/// </summary>
		public void FocusQuery()
		{
			QueryBox.Focus();
			Keyboard.Focus(QueryBox);
		}

		private void QueryBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var model = Model;
			if (model == null) return;

			switch (e.Key)
			{
				case Key.Down:
					// Marked handled so the arrows only move the highlight.
					model.MoveHighlight(1); e.Handled = true; break;
				case Key.Up:
					model.MoveHighlight(-1); e.Handled = true; break;

				case Key.Return:
					model.Commit(); e.Handled = true; break;

				// A person half typed is taken before the focus leaves the box.
				case Key.Tab when HasTab:
					if (!string.IsNullOrEmpty(QueryBox.Text)) model.Commit();
					UIElement to = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? FirstTab : NextTab;
					if (to is ContactChipEditor editor) { editor.FocusQuery(); e.Handled = true; }
					else if (to != null) e.Handled = to.Focus();
					break;

				// Backspace removes a chip only when nothing is typed; otherwise it deletes a
				// character as usual.
				case Key.Back when string.IsNullOrEmpty(QueryBox.Text):
					model.RemoveLast(); e.Handled = true; break;

				// Escape first clears what was typed, then asks for the editor
				// to be closed.
				case Key.Escape when !string.IsNullOrEmpty(QueryBox.Text):
					model.Query = string.Empty; e.Handled = true; break;
				// With no listener, Escape on an empty box is left unhandled and goes on to the
				// parent.
				case Key.Escape when CloseRequested != null:
					CloseRequested(this, EventArgs.Empty); e.Handled = true; break;
			}
		}

		/// <summary>A click on a suggestion takes it on its own, box focus kept.</summary>
		private void Suggestion_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is ContactSuggestionViewModel suggestion)
			{
				Model?.Choose(suggestion);
				FocusQuery();
				e.Handled = true;
			}
		}

		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is ContactChipViewModel person)
			{
				Model?.Remove(person);
				FocusQuery();
			}
		}

		/// <summary>
		/// A click on the chip's own count is passed on to the model.
		/// </summary>
		private void Coverage_Click(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is ContactChipViewModel person)
			{
				Model?.ClickCoverage(person);
				FocusQuery();
			}
		}

		/// <summary>Raised when Escape is pressed with nothing typed.</summary>
		public event EventHandler CloseRequested;

		/// <summary>
		/// Raised with the key of the person whose name was clicked.
		/// </summary>
		public event EventHandler<string> PersonClicked;

		private void PersonName_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is ContactChipViewModel person
				&& person.Key != null && PersonClicked != null)
			{
				// A person with no key raises nothing, and the click is left unhandled.
				PersonClicked(this, person.Key);
				e.Handled = true;
			}
		}

		private ContactChipEditorViewModel Model => DataContext as ContactChipEditorViewModel;

		/// <remarks>
		/// The list is open only while there are suggestions and its box has
		/// the keyboard.
		/// </remarks>
		private void UpdateSuggestionsPopup()
		{
			bool open = (Model?.HasSuggestions ?? false) && QueryBox.IsKeyboardFocusWithin;
			if (SuggestionsPopup.IsOpen != open) SuggestionsPopup.IsOpen = open;
		}

		private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ContactChipEditorViewModel.HasSuggestions)) UpdateSuggestionsPopup();
		}

		/// <remarks>
		/// A popup keeps the position it was placed at while its origin moves, so
		/// it is re-placed on the window's own move event.
		/// </remarks>
		private void Host_LocationChanged(object sender, EventArgs e)
		{
			if (!SuggestionsPopup.IsOpen) return;
			// Nudging the offset and putting it back forces the popup to re-place itself; its
			// final offset is unchanged.
			double offset = SuggestionsPopup.HorizontalOffset;
			SuggestionsPopup.HorizontalOffset = offset + 1;
			SuggestionsPopup.HorizontalOffset = offset;
		}

		/// <summary>
		/// Places the chips and the new person's box in the one bordered box,
		/// or hides that box when the compact form is off.
		/// </summary>
		private void ApplyInline()
		{
			if (!Inline)
			{
				InlineBox.Visibility = Visibility.Collapsed;
				return;
			}

			// An element has one parent, so the query box leaves its panel first.
			if (QueryHost.Parent is Panel current) current.Children.Remove(QueryHost);

			QueryHost.Margin = new Thickness(0, 0, 0, 3);
			QueryHost.MinWidth = 140;
			QueryBox.Style = (Style)FindResource("InlineQueryBox");
			// Local values outrank the style, so they are cleared to let the box take the chip
			// row's height.
			QueryBox.ClearValue(HeightProperty);
			QueryBox.ClearValue(PaddingProperty);

			// Without a model yet only the query box is listed; DataContextChanged runs this again
			// once one is set.
			var items = new CompositeCollection();
			if (DataContext is ContactChipEditorViewModel model)
				items.Add(new CollectionContainer { Collection = model.People });
			// Added last, so the box always sits after the chips in the WrapPanel.
			items.Add(QueryHost);
			InlineList.ItemsSource = items;

			InlineBox.Visibility = Visibility.Visible;
			PeopleList.Visibility = Visibility.Collapsed;

			// The list hangs under the whole box and is as wide as it.
			SuggestionsPopup.PlacementTarget = InlineBox;
			BindingOperations.SetBinding(SuggestionsPanel, WidthProperty,
				new Binding("ActualWidth") { Source = InlineBox });
		}

		/// <summary>
		/// A click in the box where a chip is not - the box itself or the
		/// WrapPanel around the chips - goes back to the query box.
		/// </summary>
		private void InlineBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A click on a chip has another OriginalSource, so it reaches the chip's own buttons.
			if (e.OriginalSource == InlineBox || e.OriginalSource is System.Windows.Controls.WrapPanel)
			{
				QueryBox.Focus();
				e.Handled = true;
			}
		}
	}
}
