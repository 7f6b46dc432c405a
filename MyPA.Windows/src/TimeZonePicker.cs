/*
 * A self-contained time-zone picker control that builds its visual tree by parsing an embedded
 * XAML string and then finds its named parts. Clicking the button toggles a popup. Each time the
 * popup opens, the search text is cleared and the list is refilled from TimeZoneRows.For. Typing
 * refilters the list, and Enter, a click or list keys choose a row. Choosing writes
 * SelectedZoneId, which binds two-way by default, so the value flows back to the bound source.
 * Changes to SelectedZoneId or Heading rerun ShowZone, which refreshes the button text, the popup
 * heading and the automation name.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
namespace MyPA
{
    /// <summary>
    /// a compact time-zone picker: the button shows the zone's chosen label and current
    /// short name; the popup under it lists the zones filtered by the search text.
    /// SelectedZoneId is the bindable value.
    /// </summary>
    public sealed class TimeZonePicker : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a chosen zone reaches the bound source without an explicit
        /// Mode. Every change reruns ShowZone. The default null means the machine's local zone is
        /// shown.
        /// </summary>
        public static readonly DependencyProperty SelectedZoneIdProperty =
            DependencyProperty.Register(nameof(SelectedZoneId), typeof(string), typeof(TimeZonePicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((TimeZonePicker)d).ShowZone()));

        /// <summary>
        /// Defaults to "Time zone". A change updates both the popup heading text and the button's
        /// automation name through ShowZone.
        /// </summary>
        public static readonly DependencyProperty HeadingProperty =
            DependencyProperty.Register(nameof(Heading), typeof(string), typeof(TimeZonePicker), new PropertyMetadata("Time zone", (d, e) => ((TimeZonePicker)d).ShowZone()));

        /// <summary>
        /// the stored zone id; null follows the machine, a zone that did not resolve on this
        /// machine is kept here as stored.
        /// </summary>
        public string SelectedZoneId
        {
            get { return (string)GetValue(SelectedZoneIdProperty); }
            set { SetValue(SelectedZoneIdProperty, value); }
        }

        /// <summary>
        /// the popup heading and accessible name prefix, e.g. "Meeting location time zone".
        /// </summary>
        public string Heading
        {
            get { return (string)GetValue(HeadingProperty); }
            set { SetValue(HeadingProperty, value); }
        }

        /// <summary>
        /// These parts come from the parsed markup. Each is assigned once in the constructor by its
        /// x:Name.
        /// </summary>
        private readonly Button _button;
        private readonly TextBlock _buttonText;
        private readonly Popup _popup;
        private readonly TextBlock _heading;
        private readonly TextBox _search;
        private readonly TextBlock _hint;
        private readonly ListBox _list;

        /// <summary>
        /// The hint TextBlock sits in the same grid cell as the search box with IsHitTestVisible
        /// False, so clicks pass through to the box. StaysOpen False closes the popup on an outside
        /// click. Each list row binds the Label, Short and Now members of its item.
        /// </summary>
        private const string Markup =
"<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
"  <Grid.Resources>" +
"    <Style x:Key='ZoneButtonStyle' TargetType='Button'>" +
"      <Setter Property='Height' Value='26' />" +
"      <Setter Property='Padding' Value='9,0' />" +
"      <Setter Property='FontSize' Value='12' />" +
"      <Setter Property='FontWeight' Value='SemiBold' />" +
"      <Setter Property='Foreground' Value='#FF17466E' />" +
"      <Setter Property='Background' Value='#FFEAF3FB' />" +
"      <Setter Property='BorderBrush' Value='#FFBBD4EA' />" +
"      <Setter Property='Cursor' Value='Hand' />" +
"      <Setter Property='Template'>" +
"        <Setter.Value>" +
"          <ControlTemplate TargetType='Button'>" +
"            <Border x:Name='bg' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'" +
"                    BorderThickness='1' CornerRadius='6' Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>" +
"              <ContentPresenter HorizontalAlignment='Left' VerticalAlignment='Center' />" +
"            </Border>" +
"            <ControlTemplate.Triggers>" +
"              <Trigger Property='IsMouseOver' Value='True'>" +
"                <Setter TargetName='bg' Property='BorderBrush' Value='#FF7A95B0' />" +
"              </Trigger>" +
"            </ControlTemplate.Triggers>" +
"          </ControlTemplate>" +
"        </Setter.Value>" +
"      </Setter>" +
"    </Style>" +
"  </Grid.Resources>" +
"  <Button x:Name='zoneButton' Style='{StaticResource ZoneButtonStyle}' HorizontalAlignment='Left'>" +
"    <StackPanel Orientation='Horizontal'>" +
"      <TextBlock Text='&#xE909;' FontFamily='Segoe MDL2 Assets' FontSize='12' VerticalAlignment='Center' Margin='0,0,6,0' />" +
"      <TextBlock x:Name='zoneButtonText' VerticalAlignment='Center' TextTrimming='CharacterEllipsis' />" +
"      <TextBlock Text='&#xE70D;' FontFamily='Segoe MDL2 Assets' FontSize='9' VerticalAlignment='Center' Margin='8,1,0,0' />" +
"    </StackPanel>" +
"  </Button>" +
"  <Popup x:Name='zonePopup' PlacementTarget='{Binding ElementName=zoneButton}' Placement='Bottom'" +
"         StaysOpen='False' AllowsTransparency='True' PopupAnimation='Fade'>" + /* Margin reserves the drop shadow's own strip */
"    <Border Background='White' BorderBrush='#FFD0D0D0' BorderThickness='1' CornerRadius='6' Padding='10' Width='340' Margin='6,2,10,12'" +
"            SnapsToDevicePixels='True'>" +
"      <Border.Effect>" +
"        <DropShadowEffect BlurRadius='10' ShadowDepth='2' Opacity='0.28' />" +
"      </Border.Effect>" +
"      <StackPanel>" +
"        <TextBlock x:Name='zoneTargetText' FontWeight='SemiBold' Margin='0,0,0,6' />" +
"        <Grid>" +
"          <TextBox x:Name='zoneSearch' Padding='4,3' />" +
"          <TextBlock x:Name='zoneSearchHint' Text='City, abbreviation (PST, CET) or UTC+1' Margin='8,0,0,0'" +
"                     VerticalAlignment='Center' Foreground='#FF9AA4AE' IsHitTestVisible='False' />" +
"        </Grid>" +
"        <ListBox x:Name='zoneList' MaxHeight='240' Margin='0,6,0,0' BorderThickness='0'" +
"                 HorizontalContentAlignment='Stretch' ScrollViewer.HorizontalScrollBarVisibility='Disabled'>" +
"          <ListBox.ItemTemplate>" +
"            <DataTemplate>" +
"              <DockPanel Margin='2,2' LastChildFill='True'>" +
"                <TextBlock DockPanel.Dock='Right' Text='{Binding Now}' Foreground='#FF7A8590' FontSize='11' Margin='10,0,0,0' VerticalAlignment='Center' />" +
"                <TextBlock DockPanel.Dock='Right' Text='{Binding Short}' Foreground='#FF17466E' FontSize='11' Margin='10,0,0,0' VerticalAlignment='Center' />" +
"                <TextBlock Text='{Binding Label}' TextTrimming='CharacterEllipsis' VerticalAlignment='Center' />" +
"              </DockPanel>" +
"            </DataTemplate>" +
"          </ListBox.ItemTemplate>" +
"        </ListBox>" +
"      </StackPanel>" +
"    </Border>" +
"  </Popup>" +
"</Grid>";

        public TimeZonePicker()
        {
            // The names passed to FindName must match the x:Name values in Markup. A mismatch
            // makes FindName return null, and the casts and event wiring below would then fail.
            Grid root = (Grid)XamlReader.Parse(Markup);
            Content = root;
            _button = (Button)root.FindName("zoneButton");
            _buttonText = (TextBlock)root.FindName("zoneButtonText");
            _popup = (Popup)root.FindName("zonePopup");
            _heading = (TextBlock)root.FindName("zoneTargetText");
            _search = (TextBox)root.FindName("zoneSearch");
            _hint = (TextBlock)root.FindName("zoneSearchHint");
            _list = (ListBox)root.FindName("zoneList");

            _button.Click += (s, e) => _popup.IsOpen = !_popup.IsOpen;
            _popup.Opened += (s, e) =>
            {
                // Passing an empty string to Fill shows the unfiltered list. The focus call is
                // queued on the dispatcher at Input priority, so it runs after this Opened handler
                // has returned.
                _search.Text = string.Empty; /* Escape then reopen starts afresh */
                Fill(string.Empty);
                Dispatcher.BeginInvoke(new Action(() => _search.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            };
            _search.TextChanged += (s, e) =>
            {
                // The hint shows only while the search box is empty.
                _hint.Visibility = _search.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
                Fill(_search.Text);
            };
            _search.PreviewKeyDown += Search_KeyDown;
            // Chooses whatever row the click left selected. When nothing is selected the cast
            // gives null, and Choose ignores it.
            _list.MouseLeftButtonUp += (s, e) => Choose(_list.SelectedItem as TimeZoneRow);
            _list.KeyDown += (s, e) =>
            {
                // These keys apply once Down has moved focus from the search box into the list.
                if (e.Key == Key.Return) { Choose(_list.SelectedItem as TimeZoneRow); e.Handled = true; }
                else if (e.Key == Key.Escape) { _popup.IsOpen = false; e.Handled = true; }
            };
            ShowZone();
        }

        /// <summary>
        /// the search box stays focused while filtering: Down/Enter/Escape work on the field.
        /// </summary>
        private void Search_KeyDown(object sender, KeyEventArgs e)
        {
            // This is wired to PreviewKeyDown, so it runs before the TextBox handles the key
            // itself. Marking the key Handled stops the TextBox from acting on it.
            switch (e.Key)
            {
                case Key.Return:
                    // With no selection, Enter falls back to the first row. An empty list yields
                    // null, which Choose ignores.
                    Choose((_list.SelectedItem ?? _list.Items.Cast<object>().FirstOrDefault()) as TimeZoneRow);
                    e.Handled = true; break;
                case Key.Down:
                    if (_list.Items.Count > 0)
                    {
                        // Moves the selection down one row, clamped at the last row. For example,
                        // with 3 rows an index of 2 stays 2, and an index of -1 becomes 0. The
                        // row's container is then focused so further arrow keys move through the
                        // list. The container can be null if it has not been generated yet, which
                        // is why the call uses ?. for a null-safe focus.
                        _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1);
                        (_list.ItemContainerGenerator.ContainerFromIndex(_list.SelectedIndex) as UIElement)?.Focus();
                    }
                    e.Handled = true; break;
                case Key.Escape:
                    _popup.IsOpen = false;
                    e.Handled = true; break;
            }
        }

        private void Fill(string text)
        {
            // The current selection and today's date are passed into the row query. The first row
            // is preselected so Enter in the search box picks it.
            var rows = TimeZoneRows.For(text, DateTime.Today, SelectedZoneId);
            _list.ItemsSource = rows;
            _list.SelectedIndex = rows.Count > 0 ? 0 : -1;
        }

        private void Choose(TimeZoneRow row)
        {
            if (row == null) return;
            // Setting the property triggers ShowZone through its change callback and pushes the
            // value to any binding. The id is also passed to TimeZoneRows.Remember before the
            // popup closes.
            SelectedZoneId = row.Id;
            TimeZoneRows.Remember(row.Id);
            _popup.IsOpen = false;
        }

        /// <summary>
        /// shows the current selection on the button — keeps an unresolved stored zone as stored.
        /// </summary>
        private void ShowZone()
        {
            // ShowZone can run from a property callback before the constructor has found the
            // parts. Until _buttonText is assigned, it does nothing.
            if (_buttonText == null) return;
            _heading.Text = Heading;
            // When the stored id does not resolve, or is null, the local zone is displayed.
            // SelectedZoneId itself is left unchanged, so an unresolved id is kept as stored. The
            // button text joins the zone name and its short name at the current time.
            TimeZoneInfo zone = TimeZoneNames.Find(SelectedZoneId) ?? TimeZoneInfo.Local;
            _buttonText.Text = TimeZoneRows.Name(zone) + "  ·  " + TimeZoneNames.ShortName(zone, DateTime.Now);
            /* automation name carries the field heading and the full choice */
            AutomationProperties.SetName(_button, Heading + ": " + TimeZoneNames.LabelFor(zone));
        }
    }
}
