using Haukcode.Reactive.Linq;
using JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// An external DSP's controls, as the front panel reads and sets them
/// </summary>
public interface IExtCtrlManager
{
    Settings Settings { get; }
    string PluginName { get; }
    IObservableWithValue<double> Level { get; }
    IObservable<(string controlId, ExtCtrlControlData data)> ControlDataUpdated { get; }
    string? DefaultIcon { get; }
    string? TrueValue { get; }
    string? FalseValue { get; }
    ExtCtrlControlData? GetControlData(string controlId);
    void SetValue(string controlId, string value);
    void SetLevel(string controlId, double level);
}
