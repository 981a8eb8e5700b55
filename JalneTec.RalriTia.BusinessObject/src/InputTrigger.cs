/*
 * One input trigger: address, port and start/stop payloads for network messages; universe,
 * channel, threshold and mode for DMX input; and its action.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.BusinessObject
{
    public class InputTrigger
    {
        public int InputTriggerId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public bool Enabled { get; set; }
        public TriggerTypes Type { get; set; }
        public string? Address { get; set; }
        public string? StartPayload { get; set; }
        public string? StopPayload { get; set; }
        public int Port { get; set; }
        public int UniverseId { get; set; }
        public int Channel { get; set; }
        public byte Threshold { get; set; }
        public DmxTriggerModes DmxTriggerMode { get; set; }
        /// <summary>
        /// Computed from Type on each read. It is true only for ArtNet, sACN and DmxSerial.
        /// </summary>
        public bool HasDmxData => Type is TriggerTypes.ArtNet or TriggerTypes.sACN or TriggerTypes.DmxSerial;
        /// <summary>
        /// Starts as a new TriggerActionBase, so it is not null unless replaced.
        /// </summary>
        public TriggerActionBase Action { get; set; } = new();
    }
}
