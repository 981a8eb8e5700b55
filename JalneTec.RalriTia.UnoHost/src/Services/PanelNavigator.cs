using JalneTec.RalriTia.Models;
using Uno.Extensions.Navigation;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The panel's navigation with no screen to draw: each page's view model is built from the host's
/// services (the navigation data as its last argument) and kept in a history; dialogs go to Dialogs,
/// which answers them as the user would (null: cancelled).
/// </summary>
public class PanelNavigator(IServiceProvider services, IMenuFocusManager menuFocusManager) : IMyNavigator
{
    private readonly Stack<object> pages = new();

    public object? CurrentPage => pages.TryPeek(out var page) ? page : null;

    public Func<string, object?, object?>? Dialogs { get; set; }

    public Task<NavigationResultResponse<TResult>?> NavigateRouteForResultAsync<TResult>(object sender, string route, string qualifier = "", object? data = null)
    {
        var answer = Dialogs?.Invoke(route, data);
        // The integer dialog hands each value on while it is dialled
        if (answer is int value && data is InputIntegerModel model)
            model.RealtimeUpdateAction?.Invoke(value);

        var result = answer is TResult typed ? Option<TResult>.Some(typed) : Option<TResult>.None();
        return Task.FromResult<NavigationResultResponse<TResult>?>(new(Task.FromResult(result)));
    }

    public async Task NavigateViewModelAsync<TViewModel>(object sender, string qualifier = "", object? data = null)
    {
        object viewModel = data == null
            ? ActivatorUtilities.CreateInstance<TViewModel>(services)!
            : ActivatorUtilities.CreateInstance<TViewModel>(services, data)!;
        pages.Push(viewModel);
        await menuFocusManager.RequestFocusAsync(viewModel);
    }

    public async Task NavigateBackOrHomeAsync(object viewModel)
    {
        while (pages.TryPop(out var page))
        {
            (page as IDisposable)?.Dispose();
            if (page == viewModel)
                break;
        }

        if (CurrentPage is { } previous)
            await menuFocusManager.RequestFocusAsync(previous);
    }
}
