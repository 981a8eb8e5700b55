using System;
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface ITriggerInstance
    {
        /// <summary>
        /// Trigger id, settable.
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// Called with the id and state when the trigger fires.
        /// </summary>
        Func<int, object, Task> Action { get; }

        bool IsTriggered { get; set;  }

        object State { get; set; }

        /// <summary>
        /// Feeds a value and the data it came with into the trigger.
        /// </summary>
        IObserver<(bool Value, object EncapsulatedData)> InjectReceivedData { get; }
    }
}
