/*
 * Wraps the DeviceId library's DefaultV6 formatter so that each call still returns the same
 * hardware id, but also records that id and every component's value into a caller-owned dictionary
 * under this formatter's version, where the caller can inspect what produced the id.
 */
using DeviceId;
using JalneTec.RalriTia.BusinessObject;
using System.Collections.Generic;

namespace JalneTec.RalriTia.Converters;

/// <summary>
/// Device Id Formatter to keep track of Components Data and generated hardware id for particular version
/// </summary>
class LicenseDeviceIdFormatter : IDeviceIdFormatter
{
    private readonly IDictionary<int, LicenseDeviceId> data;
    private readonly int version;

    public LicenseDeviceIdFormatter(IDictionary<int, LicenseDeviceId> data, int version)
    {
        this.data = data;
        this.version = version;
    }

    public string GetDeviceId(IDictionary<string, IDeviceIdComponent> components)
    {
        var componentResult = new LicenseDeviceId
        {
            HardwareId = DeviceIdFormatters.DefaultV6.GetDeviceId(components),
        };

        foreach (var item in components)
        {
            componentResult.Tags.Add(item.Key, item.Value.GetValue());
        }

        // Overwrites any earlier entry for the same version, so only the latest call's result is
        // kept.
        data[version] = componentResult;
        return componentResult.HardwareId;
    }
}
