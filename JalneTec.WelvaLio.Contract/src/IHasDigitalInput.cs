/*
 * Exposes four digital inputs as observables that also hold a current value.
 * AddTriggerDigitalInput registers a trigger on one sub-port with a threshold.
 */
using Haukcode.Reactive.Linq;

namespace JalneTec.WelvaLio.Contract
{
    public interface IHasDigitalInput
    {
        IObservableWithValue<bool> DigitalInput1 { get; }
        IObservableWithValue<bool> DigitalInput2 { get; }
        IObservableWithValue<bool> DigitalInput3 { get; }
        IObservableWithValue<bool> DigitalInput4 { get; }

        void AddTriggerDigitalInput(ITriggerInstance instance, int subPort, byte threshold);
    }
}
