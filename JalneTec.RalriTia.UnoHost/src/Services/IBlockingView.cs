namespace JalneTec.RalriTia.Services;

/// <summary>
/// A view that blocks the panel while it is shown.
/// </summary>
public interface IBlockingView
{
}
