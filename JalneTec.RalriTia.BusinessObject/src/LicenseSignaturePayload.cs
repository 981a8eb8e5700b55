/*
 * Licence payload: hardware id, licensee and a set of feature names that starts empty.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject
{
    public class LicenseSignaturePayload
    {
        public string? HardwareId { get; set; }
        public string? Licensee { get; set; }
        public HashSet<string> Features { get; set; } = new();
    }
}
