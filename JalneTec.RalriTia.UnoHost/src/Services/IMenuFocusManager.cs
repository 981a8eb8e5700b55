using Uno.Extensions.Navigation;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Passes the knob to the view model in focus and shows the panel's dialogs.
/// </summary>
public interface IMenuFocusManager
{
    Task RequestFocusAsync(object viewModel);

    Task<bool> DisplayConfirmYesNo(object viewModel, INavigator navigator, string title, string text);

    Task DisplayDialog(object viewModel, INavigator navigator, string title, string text);
}
