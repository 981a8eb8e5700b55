/*
 * Kinds of external control. The last four names are aliases, so SelectorSwitch and Discrete both
 * equal Selector.
 */
namespace JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl
{
    public enum ControlTypes
    {
        Unknown,
        Button,
        Selector,
        Level,
        TriggerWithStatus,
        ToggleButton,
        SelectorSwitchReturn,
        SelectorSwitch = Selector,
        Discrete = Selector,
        Fader = Level,
        LightningStrike = TriggerWithStatus,
    }
}
