// Plain stand-in for the UI framework (Uno/WinUI, not served here): only the members 008's view models, models and services call.
namespace Microsoft.UI;

public static class Colors
{
    public static Windows.UI.Color Gray { get; } = Windows.UI.Color.FromArgb(255, 128, 128, 128);
}
