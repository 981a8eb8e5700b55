namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// A hardware id and the component values it was made from.
    /// </summary>
    public class LicenseDeviceId
    {
        public string HardwareId { get; set; } = string.Empty;

        public IDictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
    }
}
