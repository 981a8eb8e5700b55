/*
 * Kinds of device attribute that monitoring can track.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum MonitoredAttributeKinds
    {
        Unknown,
        PortConfig,
        FirmwareVersion,
        ElectricalRange,
        RdmSensor,
        RdmPresence,
    }
}
