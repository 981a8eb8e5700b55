namespace JalneTec.WelvaLio.Contract.Rdm;

/// <summary>
/// Empty class for RDM device information; it declares no members.
/// </summary>
public class RdmDeviceInfo
{
}
