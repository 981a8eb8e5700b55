// Replacement for Haukcode.Reactive (not served here): a subject that holds its latest value.
using System.Reactive.Subjects;
using Haukcode.Reactive.Linq;

namespace Haukcode.Reactive.Subjects;

public interface ISubjectWithValue<T> : ISubject<T>, IObservableWithValue<T>
{
}
