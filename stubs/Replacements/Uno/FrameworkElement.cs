// Plain stand-in for the UI framework (Uno/WinUI, not served here): only the members 008's view models, models and services call.
namespace Microsoft.UI.Xaml;

public class FrameworkElement : DependencyObject
{
    public object? DataContext { get; set; }
}
