/*
 * Chooses the data template for a column item from its view model type, returning the matching
 * template property.
 */
namespace JalneTec.RalriTia.Views;

using JalneTec.RalriTia.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

public class ColumnItemListTemplateSelector : DataTemplateSelector
{
    public DataTemplate? Buttons { get; set; }
    public DataTemplate? Fader { get; set; }

    /// <summary>
    /// Any other item, including null, gets null, and a matched type also gets null while its
    /// property is unset.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item) =>
        item switch
        {
            ExtCtrlButtonsViewModel => Buttons,
            ExtCtrlFaderViewModel => Fader,
            _ => null
        };
}
