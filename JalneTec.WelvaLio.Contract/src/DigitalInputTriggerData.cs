/*
 * Pairs a trigger instance with a byte threshold; the parameterless constructor leaves both at
 * their defaults for later setting.
 */
namespace JalneTec.WelvaLio.Contract
{
    public class DigitalInputTriggerData
    {
        public ITriggerInstance Instance { get; set; }
        public byte Threshold{ get; set; }

        public DigitalInputTriggerData()
        {
        }

        public DigitalInputTriggerData(ITriggerInstance instance, byte threshold)
        {
            this.Instance = instance;
            this.Threshold = threshold;
        }
    }
}
