/*
 * Entity keying a Value string by DeviceKey, with only created and modified times.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class DeviceDetails
    {
        public int DeviceDetailsId { get; set; }
        public string? DeviceKey { get; set; }
        public string? Value { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
    }
}
