using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Brings stored custom menu JSON to the current form
/// </summary>
public static class CustomMenuJsonUpgrader
{
    /// <summary>
    /// Takes a JSON array of menus. Every stored form known here is the current one, so the
    /// array is only checked and written back compactly.
    /// </summary>
    public static string UpgradeJson(string json, JsonSerializerSettings settings)
    {
        return JArray.Parse(json).ToString(Formatting.None);
    }
}
