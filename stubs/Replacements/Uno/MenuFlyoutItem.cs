// Plain stand-in for the UI framework (Uno/WinUI, not served here): only the members 008's view models, models and services call.
namespace Microsoft.UI.Xaml.Controls;

public class MenuFlyoutItem : FrameworkElement
{
    public string? Text { get; set; }

    public event EventHandler<EventArgs>? Click;

    // What a tap on the item does
    public void OnClick() => Click?.Invoke(this, EventArgs.Empty);
}
