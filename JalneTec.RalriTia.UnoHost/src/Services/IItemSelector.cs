using Microsoft.UI.Xaml;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// A view model that takes the knob's presses; focusItem is the element in focus, null for none.
/// </summary>
public interface IItemSelector
{
    Task SelectorPressedShort(DependencyObject focusItem);

    Task SelectorPressedLong(DependencyObject focusItem);
}
