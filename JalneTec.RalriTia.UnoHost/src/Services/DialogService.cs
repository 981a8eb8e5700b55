using Uno.Extensions.Navigation;

namespace JalneTec.RalriTia.Services;

public class DialogService(IMyNavigator navigator)
{
    /// <summary>
    /// Asks a yes/no question; null when the dialog is dismissed.
    /// </summary>
    public async Task<bool?> ShowMessageDialogAsync(string title, string text) =>
        (await navigator.NavigateRouteForResultAsync<bool>(this, "MessageDialog", "!", (title, text)).AsResult()).IsSome(out var yes) ? yes : null;
}
