/*
 * All fixtures under control plus the codes of active ambient presets.
 */
namespace JalneTec.RalriTia.WebModel;

public class WebFixtureControlStatusModel
{
    public List<WebFixtureControlStatus> Fixtures { get; set; } = [];
    public List<string> ActiveAmbientPresetCodes { get; set; } = [];
}
