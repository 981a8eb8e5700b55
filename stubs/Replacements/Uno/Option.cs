// Plain stand-in for the UI framework (Uno/WinUI, not served here): only the members 008's view models, models and services call.
namespace Uno.Extensions.Navigation;

public readonly struct Option<T>
{
    private readonly bool hasValue;
    private readonly T value;

    private Option(bool hasValue, T value)
    {
        this.hasValue = hasValue;
        this.value = value;
    }

    public static Option<T> Some(T value) => new(true, value);

    public static Option<T> None() => new(false, default!);

    public bool IsSome(out T value)
    {
        value = this.value;
        return hasValue;
    }
}
