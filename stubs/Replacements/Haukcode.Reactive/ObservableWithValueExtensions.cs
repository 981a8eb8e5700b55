// Replacement for Haukcode.Reactive (not served here): read-only view of a subject with value.
using Haukcode.Reactive.Subjects;

namespace Haukcode.Reactive.Linq;

public static class ObservableWithValueExtensions
{
    public static IObservableWithValue<T> AsObservableWithValue<T>(this ISubjectWithValue<T> subject) => new ObservableWithValue<T>(subject);
}
