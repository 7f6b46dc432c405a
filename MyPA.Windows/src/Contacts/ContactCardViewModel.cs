using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MyPA.Contacts
{
    /// <summary>
    /// One person <i>on screen</i> - the view-model side of a <b>contact card</b>, whether it sits
    /// on the People page itself (<see cref="ContactPairViewModel"/>) or on the card window.
    /// </summary>
    /// <remarks>
    /// The avatar, name, organisation, primary address, whether they are in Outlook, their
    /// category as a chip, how much there is to do with them, and whether they are hidden. It
    /// wraps a <see cref="Contact"/> and the <see cref="ContactActivity"/> computed for them.
    /// Everything here is something a template binds to directly.
    /// </remarks>
    internal sealed class ContactCardViewModel : INotifyPropertyChanged
    {
        private static readonly Brush NoCategoryBorder = Frozen(Color.FromRgb(200, 206, 214));

        /// <summary>Live schedule or mail.</summary>
        private static readonly Brush LiveBrush = Frozen(Color.FromRgb(42, 91, 184));

        /// <summary>The activity line's colour when nothing is live.</summary>
        private static readonly Brush QuietBrush = Frozen(Color.FromRgb(136, 136, 136));

        private Contact _person;
        private ContactActivity _activity;
        private bool _isSelected;

        public ContactCardViewModel(Contact person, ContactActivity activity)
        {
            _person = person ?? throw new ArgumentNullException(nameof(person));
            // A null activity becomes Nothing, so the getters below never check for null.
            _activity = activity ?? ContactActivity.Nothing;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Contact Person
        {
            get { return _person; }
        }

        /// <summary>Whether the page list is showing this person's card as selected.</summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            internal set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        #region Identity

        public string Key
        {
            get { return _person.Key; }
        }

        public string DisplayName
        {
            get { return _person.DisplayName; }
        }

        #endregion

        #region The avatar

        /// <summary>The initials of the name.</summary>
        public string Initials
        {
            get { return ContactAvatar.Initials(_person.DisplayName, _person.Key); }
        }

        /// <summary>
        /// The avatar's background, the same colour every time the person is on screen.
        /// </summary>
        public Brush AvatarBrush
        {
            get { return ContactPalette.For(_person.Key); }
        }

        /// <summary>The initials on <see cref="AvatarBrush"/>.</summary>
        public Brush AvatarForeground
        {
            get { return ContactPalette.Initials; }
        }

        /// <summary>Name, then where the person is from.</summary>
        public string AvatarTooltip
        {
            get { return _person.DisplayName + Environment.NewLine + SourceTooltip; }
        }

        /// <summary>Where the person is from, and what AvatarTooltip reports.</summary>
        public string SourceTooltip
        {
            get
            {
                return _person.Source == ContactSource.OutlookContacts
                    ? "In your Outlook contacts."
                    : "Found in your mail - not saved as a contact.";
            }
        }

        #endregion

        /// <summary>True for someone saved in Outlook.</summary>
        public bool IsInContacts
        {
            get { return _person.Source == ContactSource.OutlookContacts; }
        }

        /// <summary>
        /// The category's colour.
        /// </summary>
        /// <remarks>
        /// The brush itself, or the transparent category brush when there is no category.
        /// </remarks>
        public Brush CategoryBrush
        {
            get
            {
                // Only the first category gets a swatch; none gives the transparent brush.
                return string.IsNullOrEmpty(FirstCategory) ? MyPA.CategoryBrushHelper.TransparentCategoryBrush : MyPA.CategoryBrushHelper.ResolveBrush(FirstCategory);
            }
        }

        /// <summary>A hairline when there is no category, nothing when there is one.</summary>
        public Brush CategoryBorderBrush
        {
            // With no category, a grey hairline and a 1px border keep the empty chip visible; with
            // one, the border is 0.
            get { return string.IsNullOrEmpty(FirstCategory) ? NoCategoryBorder : Brushes.Transparent; }
        }

        public Thickness CategoryBorderThickness
        {
            get { return string.IsNullOrEmpty(FirstCategory) ? new Thickness(1) : new Thickness(0); }
        }

        /// <summary>The whole tag list, or that there is none.</summary>
        public string CategoryTooltip
        {
            get { return string.IsNullOrEmpty(_person.Category) ? "No category" : _person.Category; }
        }

        /// <summary>The whole tag list, for the badge on the card.</summary>
        public string Category
        {
            get { return _person.Category; }
        }

        public bool HasCategory
        {
            get { return !string.IsNullOrEmpty(_person.Category); }
        }

        /// <summary>
        /// The first of the person's categories - the one worth a swatch.
        /// </summary>
        private string FirstCategory
        {
            get { return ContactFilter.SplitCategories(_person.Category).FirstOrDefault(); }
        }

        /// <summary>
        /// The organisation, as it appears in Outlook - the thing Outlook calls the company.
        /// </summary>
        /// <remarks>
        /// An organisation that is only the primary address's domain is not shown: the address is
        /// already on the card. Without one, the card says where the person was found.
        /// </remarks>
        public string OrganisationText
        {
            get
            {
                string text = _person.Organisation;

                // An organisation equal to the primary address's domain, compared ignoring case,
                // is dropped; for someone at example.com with organisation example.com, the
                // fallback text shows.
                if (text != null && string.Equals(
                    text, ContactKey.DomainOf(_person.PrimaryAddress), StringComparison.OrdinalIgnoreCase))
                {
                    text = null;
                }

                return text ?? (IsInContacts ? "In your contacts" : "Found in sent mail");
            }
        }

        /// <summary>
        /// The primary address.
        /// </summary>
        /// <remarks>
        /// "+n" counts the other SMTP addresses rather than every non-blank address. An x.500
        /// primary address is labelled as internal rather than presenting opaque machine data as
        /// if it were mail.
        /// </remarks>
        public string AddressText
        {
            get
            {
                string primary = _person.PrimaryAddress ?? string.Empty;
                bool primaryIsX500 = ContactKey.IsX500(primary);
                if (primaryIsX500)
                {
                    primary = "internal address";
                }

                // Counts non-x.500 addresses minus the primary when it is SMTP; three SMTP
                // addresses with an SMTP primary give "+2". With an x.500 primary nothing is
                // subtracted, since it was not counted.
                int others = _person.Addresses.Count(a => !ContactKey.IsX500(a)) - (primaryIsX500 ? 0 : 1);

                return others > 0 ? primary + string.Format(" +{0}", others) : primary;
            }
        }

        /// <summary>
        /// The full SMTP addresses for the badge tooltip, or the internal-address label when there are only x.500 ones.
        /// </summary>
        public string AddressTooltip
        {
            get
            {
                // SMTP addresses only - x.500 (an Exchange internal DN) is not an address
                System.Collections.Generic.List<string> all = _person.Addresses.Where(a => !ContactKey.IsX500(a)).ToList();
                if (all.Count == 0)
                {
                    // Only x.500 addresses give the label; no addresses at all give an empty
                    // string.
                    return _person.Addresses.Count > 0 ? "internal address" : string.Empty;
                }

                return string.Join(Environment.NewLine, all);
            }
        }

        /// <summary>The bottom line: open work and upcoming meetings if there are any, otherwise the last time in touch.</summary>
        public string ActivityText
        {
            get
            {
                System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();

                if (_activity.OpenTasks > 0)
                {
                    parts.Add(Plural(_activity.OpenTasks, "task", "tasks"));
                }

                if (_activity.UpcomingMeetings > 0)
                {
                    parts.Add(Plural(_activity.UpcomingMeetings, "meeting", "meetings"));
                }

                if (_activity.WaitingEmails > 0)
                {
                    // One waiting message reads "waiting in Smart Sweep"; more read as a count,
                    // for example "3 waiting".
                    parts.Add(_activity.WaitingEmails == 1 ? "waiting in Smart Sweep" : string.Format("{0} waiting", _activity.WaitingEmails));
                }

                if (parts.Count > 0)
                {
                    return string.Join(" · ", parts);
                }

                // Open work wins; only with none is the last-contact date shown, preferring
                // activity over the contact's own LastSeen.
                DateTime? when = _activity.LastActivity ?? _person.LastSeen;

                if (!when.HasValue)
                {
                    return string.Empty;
                }

                // The year is shown only when the date falls outside the current year, for example
                // "4 Mar" now against "4 Mar 2022".
                string format = when.Value.Year == DateTime.Today.Year ? "d MMM" : "d MMM yyyy";

                return "last in touch " + when.Value.ToString(format, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>The last time in touch, activity before the contact's own LastSeen.</summary>
        public DateTime? LastActivity
        {
            get { return _activity.LastActivity ?? _person.LastSeen; }
        }

        /// <summary>
        /// True when the contact card's activity line is still live scheduling or mail.
        /// </summary>
        public bool IsLive
        {
            get { return _activity.IsLive; }
        }

        /// <summary>
        /// The card's background.
        /// </summary>
        public Brush CardBackgroundBrush
        {
            get { return Brushes.White; }
        }

        /// <summary>
        /// The live colour when the activity line is live, otherwise the quiet grey.
        /// </summary>
        public Brush ActivityBrush
        {
            get { return _activity.IsLive ? LiveBrush : QuietBrush; }
        }

        /// <summary>Hidden people are drawn at half strength.</summary>
        public double Opacity
        {
            get { return _person.IsHidden ? 0.5 : 1.0; }
        }

        /// <summary>Whether the menu offers "Un-hide" rather than "Hide".</summary>
        public bool IsHidden
        {
            get { return _person.IsHidden; }
        }

        public void Update(Contact person, ContactActivity activity)
        {
            // A null person is ignored, so the card keeps showing the previous one.
            if (person == null)
            {
                return;
            }

            _person = person;
            _activity = activity ?? ContactActivity.Nothing;

            // An empty property name tells WPF every binding on the card is stale.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        #region Helpers

        private static string Plural(int count, string one, string many)
        {
            return count == 1 ? "1 " + one : string.Format("{0} {1}", count, many);
        }

        /// <summary>A frozen brush, so the one instance is shared across every cell that uses it.</summary>
        private static Brush Frozen(Color colour)
        {
            SolidColorBrush brush = new SolidColorBrush(colour);
            brush.Freeze();
            return brush;
        }

        #endregion
    }

    /// <summary>
    /// Two adjacent cards in a row - the layout is fixed at two per row.
    /// </summary>
    internal sealed class ContactPairViewModel
    {
        public ContactPairViewModel(ContactCardViewModel left, ContactCardViewModel right)
        {
            Left = left;
            Right = right;
        }

        public ContactCardViewModel Left
        {
            get;
        }

        public ContactCardViewModel Right
        {
            get;
        }

        /// <summary>Odd counts leave a gap in the second column rather than a card stretched across both.</summary>
        public Visibility RightVisibility
        {
            // Hidden rather than Collapsed, so the empty slot keeps its width and the left card
            // does not stretch.
            get { return Right != null ? Visibility.Visible : Visibility.Hidden; }
        }

        public System.Collections.Generic.IEnumerable<ContactCardViewModel> Cards
        {
            get
            {
                // Left is yielded even when null; only Right is skipped.
                yield return Left;
                if (Right != null)
                {
                    yield return Right;
                }
            }
        }
    }
}
