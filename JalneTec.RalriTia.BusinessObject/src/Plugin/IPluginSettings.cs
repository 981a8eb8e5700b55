/*
 * Contract for plugin settings objects that can validate themselves.
 */
namespace JalneTec.RalriTia.BusinessObject.Plugin
{
    public interface IPluginSettings
    {
        void Validate();
    }
}
