using DeviceId;
using DeviceId.Components;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Converters;

namespace JalneTec.RalriTia;

public partial class ConfigManager
{
    public static string DataFolder => ApplicationPaths.DataFolder;

    /// <summary>
    /// Works out the hardware id of every id version; returns them by version, with the manager
    /// that knows the current version.
    /// </summary>
    public static (IDictionary<int, LicenseDeviceId> deviceIds, DeviceIdManager deviceIdManager) GetHardwareId()
    {
        var deviceIds = new Dictionary<int, LicenseDeviceId>();
        var deviceIdManager = new DeviceIdManager()
            .AddBuilder(1, builder => builder
                .AddMacAddress(excludeWireless: true, excludeDockerBridge: true)
                .AddComponent("MachineId", new FileContentsDeviceIdComponent("/etc/machine-id", true))
                .UseFormatter(new LicenseDeviceIdFormatter(deviceIds, 1)));

        deviceIdManager.GetDeviceId(1);
        return (deviceIds, deviceIdManager);
    }
}
