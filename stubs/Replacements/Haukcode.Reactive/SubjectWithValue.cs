// Replacement for Haukcode.Reactive (not served here), handing on to System.Reactive's BehaviorSubject/Subject.
using System.Reactive.Subjects;

namespace Haukcode.Reactive.Subjects;

public class SubjectWithValue<T> : ISubjectWithValue<T>
{
    private readonly Subject<T> subject = new();
    private readonly bool sendValueOnSubscribe;
    private T value;

    public SubjectWithValue(T initialValue, bool sendValueOnSubscribe = true)
    {
        this.value = initialValue;
        this.sendValueOnSubscribe = sendValueOnSubscribe;
    }

    public T Value => this.value;

    public void OnNext(T newValue)
    {
        this.value = newValue;
        this.subject.OnNext(newValue);
    }

    public void OnNextCurrent() => this.subject.OnNext(this.value);

    public void OnError(Exception error) => this.subject.OnError(error);

    public void OnCompleted() => this.subject.OnCompleted();

    public IDisposable Subscribe(IObserver<T> observer)
    {
        var subscription = this.subject.Subscribe(observer);
        if (this.sendValueOnSubscribe)
            observer.OnNext(this.value);

        return subscription;
    }
}
