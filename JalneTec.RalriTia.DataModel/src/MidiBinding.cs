/*
 * Entity for a MIDI binding: channel and number as bytes, plus the message type name.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class MidiBinding
    {
        public int MidiBindingId { get; set; }
        public byte Channel { get; set; }
        public string? MessageType { get; set; }
        public byte Number { get; set; }
    }
}
