namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// The control surfaces (button banks) that triggers can switch
/// </summary>
public interface IControlSurfaceManager
{
    Task SetActiveBank(int controlSurfaceId, int bankIndex);
    Task AdvanceToNextBank(int controlSurfaceId);
}
