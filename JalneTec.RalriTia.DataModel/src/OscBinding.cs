/*
 * Holds only an id and an optional address string.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class OscBinding
    {
        public int OscBindingId { get; set; }
        public string? Address { get; set; }
    }
}
