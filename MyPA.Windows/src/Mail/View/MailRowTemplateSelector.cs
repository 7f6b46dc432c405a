using System.Windows.Controls;

namespace MyPA.Mail.View;

/// <summary>
/// Picks the template per row: the spacer template for a spacer row, the
/// row template for everything else.
/// </summary>
internal sealed class MailRowTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// Both templates must be set before the selector is used, because a template left unset gives
    /// a null template.
    /// </summary>
    public System.Windows.DataTemplate Row { get; set; } = null!;
    public System.Windows.DataTemplate Spacer { get; set; } = null!;
    public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        => item is MailRowViewModel { IsSpacer: true } ? Spacer : Row;
}
