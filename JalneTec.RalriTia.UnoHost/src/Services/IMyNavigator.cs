using Uno.Extensions.Navigation;

namespace JalneTec.RalriTia.Services;

public interface IMyNavigator : INavigator
{
    /// <summary>
    /// Goes back from the view model's page, or home when there is nothing to go back to.
    /// </summary>
    Task NavigateBackOrHomeAsync(object viewModel);
}
