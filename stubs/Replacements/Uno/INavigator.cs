// Plain stand-in for the UI framework (Uno/WinUI, not served here): only the members 008's view models, models and services call.
namespace Uno.Extensions.Navigation;

public interface INavigator
{
    // Opens a route (the "!" qualifier opens it as a dialog) and completes with what it returns
    Task<NavigationResultResponse<TResult>?> NavigateRouteForResultAsync<TResult>(object sender, string route, string qualifier = "", object? data = null);

    // Shows the view of TViewModel, its view model built with data as its last argument
    Task NavigateViewModelAsync<TViewModel>(object sender, string qualifier = "", object? data = null);
}
