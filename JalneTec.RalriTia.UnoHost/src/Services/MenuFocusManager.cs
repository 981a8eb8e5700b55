/*
 * Routes knob input from the I/O manager to whichever view model last took focus. Presses go to an
 * IItemSelector together with the focused element, and turns go to an IRotaryHandler one step at a
 * time. A view model takes focus through RequestFocusAsync, which also clears the focused element,
 * so the page must set FocusedItem again afterwards. Presses are started without being awaited, so
 * their failures are only logged. Both subscriptions last until Dispose.
 */
using System.Reactive.Disposables;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using Microsoft.UI.Xaml;
using Uno.Extensions.Navigation;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Hands the knob (IIoManager.RotaryPress: true for a long press; Rotate: steps, positive clockwise)
/// to the view model in focus and its focused element, and shows dialogs through the navigator.
/// </summary>
public class MenuFocusManager : IMenuFocusManager, IDisposable
{
    private readonly ILogger log;
    private readonly IDisposable knob;

    public MenuFocusManager(ILogger<MenuFocusManager> logger, IIoManager ioManager)
    {
        log = logger;
        // The two subscriptions are held together so that Dispose ends both at once.
        knob = new CompositeDisposable(
            ioManager.RotaryPress.Subscribe(longPress => _ = PressAsync(longPress)),
            ioManager.Rotate.Subscribe(Turn));
    }

    public object? FocusedViewModel { get; private set; }

    /// <summary>
    /// The element in focus on the page; null when none is.
    /// </summary>
    public DependencyObject? FocusedItem { get; set; }

    public Task RequestFocusAsync(object viewModel)
    {
        FocusedViewModel = viewModel;
        FocusedItem = null;
        return Task.CompletedTask;
    }

    public async Task PressAsync(bool longPress)
    {
        // With no focused view model, or one that is not a selector, a press does nothing.
        if (FocusedViewModel is not IItemSelector selector)
            return;

        try
        {
            // FocusedItem may still be null here, and the selector receives it as it is.
            await (longPress ? selector.SelectorPressedLong(FocusedItem!) : selector.SelectorPressedShort(FocusedItem!));
        }
        catch (Exception e)
        {
            log.LogError(e, "Knob press failed: {Message}", e.Message);
        }
    }

    public void Turn(int steps)
    {
        if (FocusedViewModel is not IRotaryHandler handler)
            return;

        // Each step is one call: a turn of -3 calls TurnCCW three times, and a turn of 0 calls
        // nothing.
        for (int i = 0; i < Math.Abs(steps); i++)
        {
            if (steps > 0)
                handler.TurnCW();
            else
                handler.TurnCCW();
        }
    }

    /// <summary>
    /// A dialog closed without a result counts as no, and so does a false result.
    /// </summary>
    public async Task<bool> DisplayConfirmYesNo(object viewModel, INavigator navigator, string title, string text) =>
        (await navigator.NavigateRouteForResultAsync<bool>(viewModel, "ConfirmYesNo", "!", (title, text)).AsResult()).IsSome(out var yes) && yes;

    public Task DisplayDialog(object viewModel, INavigator navigator, string title, string text) =>
        navigator.NavigateRouteForResultAsync<object>(viewModel, "Dialog", "!", (title, text)).AsResult();

    public void Dispose()
    {
        knob.Dispose();
        GC.SuppressFinalize(this);
    }
}
