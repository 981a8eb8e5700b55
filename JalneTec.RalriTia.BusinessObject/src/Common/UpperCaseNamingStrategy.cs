using Newtonsoft.Json.Serialization;

namespace JalneTec.RalriTia.Common
{
    /// <summary>
    /// Writes names in upper case.
    /// </summary>
    public class UpperCaseNamingStrategy : NamingStrategy
    {
        protected override string ResolvePropertyName(string name)
        {
            return name.ToUpperInvariant();
        }
    }
}
