/*
 * A serial port by name, with its manufacturer and product when known.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class SerialPortInfo
    {
        public string PortName { get; set; } = null!;
        public string? Manufacturer { get; set; }
        public string? Product { get; set; }
    }
}
