namespace JalneTec.WelvaLio.Contract.Rdm;

/// <summary>
/// Empty class for an RDM sensor reading; it declares no members.
/// </summary>
public class RdmSensorReading
{
}
