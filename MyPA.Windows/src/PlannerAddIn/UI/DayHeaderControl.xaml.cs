/*
 * Holds one selectable option for binding: the four strings are fixed at construction, while
 * IsChecked and ShowAsBusy can change and raise PropertyChanged so bound views refresh.
 */
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;

namespace PlannerAddIn.UI
{
  public sealed class PlanAroundOption : INotifyPropertyChanged
  {
    private bool _isChecked;
    private bool _showAsBusy;

    public PlanAroundOption(string storeId, string folderId, string name, string label,
      bool isChecked, bool showAsBusy)
    {
      StoreId = storeId;
      FolderId = folderId;
      Name = name;
      Label = label;
      // Assigning the fields directly raises no PropertyChanged for the initial values.
      _isChecked = isChecked;
      _showAsBusy = showAsBusy;
    }

    public string StoreId { get; }
    public string FolderId { get; }
    public string Name { get; }
    public string Label { get; }

    public bool IsChecked
    {
      get { return _isChecked; }
      set
      {
        // Setting the current value again, such as true when already true, raises no event.
        if (_isChecked == value)
          return;
        _isChecked = value;
        // This string must match the property name so listeners filtering by name react.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
      }
    }

    public bool ShowAsBusy
    {
      get { return _showAsBusy; }
      set
      {
        if (_showAsBusy == value)
          return;
        _showAsBusy = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowAsBusy"));
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;
  }
}
