// Replacement for Haukcode.Reactive (not served here): an observable that also holds its latest value.
namespace Haukcode.Reactive.Linq;

public interface IObservableWithValue<T> : IObservable<T>
{
    T Value { get; }

    // Publishes the current value again to every subscriber
    void OnNextCurrent();
}
