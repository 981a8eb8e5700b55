// Replacement for Haukcode.Reactive (not served here): read-only view of a subject with value.
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;

namespace Haukcode.Reactive;

public sealed class ObservableWithValue<T>(ISubjectWithValue<T> subject) : IObservableWithValue<T>
{
    public T Value => subject.Value;

    public void OnNextCurrent() => subject.OnNextCurrent();

    public IDisposable Subscribe(IObserver<T> observer) => subject.Subscribe(observer);
}
