/*
 * Trigger settings that pair an instance with a channel, a byte threshold and a mode. Both
 * constructors exist so the data can be filled either by setters or in one call.
 */
namespace JalneTec.WelvaLio.Contract
{
    public class DmxTriggerData
    {
        public ITriggerInstance Instance { get; set; }
        public int Channel { get; set; }
        public byte Threshold { get; set; }
        public DmxTriggerModes Mode { get; set; }

        public DmxTriggerData()
        {
        }

        public DmxTriggerData(ITriggerInstance instance, int channel, byte threshold, DmxTriggerModes mode)
        {
            this.Instance = instance;
            this.Channel = channel;
            this.Threshold = threshold;
            this.Mode = mode;
        }
    }
}
