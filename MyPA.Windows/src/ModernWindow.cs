using System.Windows;

namespace MyPA
{
    /// <summary>
    /// The themed base window of MyPA's windows and dialogs. Subclasses set their own title, size and
    /// chrome (in XAML or code); this base only gives them the common look.
    /// </summary>
    public class ModernWindow : Window
    {
        public ModernWindow()
        {
            // One font for every MyPA window, whatever Outlook's process default is.
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            UseLayoutRounding = true;
        }
    }
}
