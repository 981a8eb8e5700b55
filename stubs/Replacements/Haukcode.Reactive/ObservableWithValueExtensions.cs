// Replacement for Haukcode.Reactive (not served here): read-only view of a subject with value.
namespace Haukcode.Reactive.Subjects;

public static class ObservableWithValueExtensions
{
    public static Linq.IObservableWithValue<T> AsObservableWithValue<T>(this ISubjectWithValue<T> subject) => new ObservableWithValue<T>(subject);
}
