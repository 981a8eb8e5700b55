// Plain stand-in for the UI framework (Uno/WinUI, not served here): only the members 008's view models, models and services call.
namespace Windows.UI;

public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
}
