namespace JalneTec.RalriTia.Services;

/// <summary>
/// A view model that takes the knob's turns itself instead of moving the focus.
/// </summary>
public interface IRotaryHandler
{
    void TurnCW();

    void TurnCCW();
}
