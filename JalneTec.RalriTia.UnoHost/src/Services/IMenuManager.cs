/*
 * Declares how a settings menu is built for a given navigator.
 */
using JalneTec.RalriTia.Models;
using Uno.Extensions.Navigation;

namespace JalneTec.RalriTia.Services;

public interface IMenuManager
{
    Task<SettingsList> GetSettingsMenu(INavigator navigator);
}
