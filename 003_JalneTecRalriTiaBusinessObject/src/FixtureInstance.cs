using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject
{
    public class FixtureInstance
    {
        public int FixtureInstanceId { get; set; }
        public string Code { get; set; } = null!;
        public Dictionary<string, string> CustomOptions { get; set; } = new();
    }
}
