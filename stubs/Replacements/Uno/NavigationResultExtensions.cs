// Plain stand-in for the UI framework (Uno/WinUI, not served here): only the members 008's view models, models and services call.
namespace Uno.Extensions.Navigation;

public static class NavigationResultExtensions
{
    public static Task<Option<T>> AsResult<T>(this NavigationResultResponse<T>? response) =>
        response?.Result ?? Task.FromResult(Option<T>.None());

    public static async Task<Option<T>> AsResult<T>(this Task<NavigationResultResponse<T>?> response) =>
        await (await response).AsResult();
}
