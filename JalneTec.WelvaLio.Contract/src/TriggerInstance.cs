using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    /// <summary>
    /// One registered input trigger: Action fires it, and every value the source reports (fired
    /// or not) goes through InjectReceivedData to ReceivedData.
    /// </summary>
    public class TriggerInstance : ITriggerInstance
    {
        private readonly Subject<(bool Value, object EncapsulatedData)> receivedData = new();

        public int Id { get; set; }

        public Func<int, object, Task> Action { get; init; } = null!;

        public bool IsTriggered { get; set; }

        public object State { get; set; } = null!;

        public IObserver<(bool Value, object EncapsulatedData)> InjectReceivedData => receivedData;

        public IObservable<(bool Value, object EncapsulatedData)> ReceivedData => receivedData.AsObservable();
    }
}
