/*
 * Contract for the device hardware and operating system layer: sensors, fan, rotary input,
 * backlight, front-panel LED, networking, power, upgrades, storage mounting and time sync. User
 * input and display changes arrive as observables, while most system actions are asynchronous
 * tasks. It is disposable, so its owner must dispose it.
 */
using System;
using System.Collections.Generic;
using UnitsNet;
using System.Threading.Tasks;
using System.Drawing;
using Meadow.Peripherals.Displays;

namespace JalneTec.RalriTia.BusinessObject.Interfaces
{
    public interface IIoManager : IDisposable
    {
        Task<bool?> GetNtpStatus();
        /// <summary>
        /// Temperatures are nullable, so callers must handle a missing reading.
        /// </summary>
        Temperature? ReadBoardTemperature();
        Temperature? ReadCpuTemperature();
        (int? currentRpm, int? defaultRpm, bool? isControlled) ReadFanData();

        IObservable<bool> RotaryPress { get; }
        IObservable<int> Rotate { get; }

        IObservable<bool> DisplayActive { get; }

        IObservable<bool> DevicePlug { get; }

        TimeSpan TimeSinceLastUserActivity { get; }

        string DeviceUUID { get; }

        void UserActivity();

        byte CurrentBacklightBrightness { get; set; }

        /// <summary>
        /// Returned as IDisposable: the caller holds the token while display sleep should stay off,
        /// then disposes it.
        /// </summary>
        IDisposable GetDisableDisplaySleepToken();

        Task Test(bool value);

        Task<NetworkInterfaceSettings> GetNetworkSettings();
        /// <summary>
        /// Network changes take two steps: assign the proposed settings here, then call
        /// ApplyProposedNetworkSettings, whose bool result reports the outcome.
        /// </summary>
        NetworkInterfaceSettings ProposedNetworkSettings { get; set; }
        Task<bool> ApplyProposedNetworkSettings();

        Task<HostInfo> GetHostInfo();

        void SetFrontpanelLed(Color color);

        void SystemReady();
        Task Shutdown();
        Task Reboot();
        Task RestartService();

        Task<ReleaseInfo> GetReleases();
        bool UpdateAvailable { get; }
        bool SupportsUpgrade { get; }
        /// <summary>
        /// The release id is nullable, so the call can be made without naming a specific release.
        /// </summary>
        Task UpgradeToRelease(long? releaseId);
        Task ForceUpdate();

        IList<SerialPortInfo> ListSerialPorts();

        byte BacklightBrightness { get; set; }

        Task<string> GetDeviceName();
        Task<DeviceStatus> GetDeviceStatus();

        void SetVncPassword(string password);

        float FrontPanelLedBrightness { get; set; }
        
        string LicenseString { get; }

        void SetBlink(bool value);

        Task SetHardwareTags(IEnumerable<(string pixelOutputName, string rs485Type, string hardware)> outputs);

        bool IsMounted(string deviceName);
        bool MountDevice(string deviceName, string fileSystem);
        /// <summary>
        /// Unmounting takes a mount point, whereas MountDevice and IsMounted take a device name.
        /// </summary>
        bool UnmountDevice(string mountPoint);
        void UnmountDevices();
        void MountExternalStorage();

        string[] OneWireDeviceIds { get; }

        void SetupExternalDisplay(ExternalDisplays externalDisplayType);

        IPixelDisplay ExternalDisplay { get; }
        string HardwareModel { get; }

        TimeSpan BacklightDuration1 { get; set; }

        TimeSpan BacklightDuration2 { get; set; }

        void SetSystemDateTime(DateTime newDateTime);

        void UpdateNtpSource(string ntpServer);

        Task<(string tracking, string sources)> GetChronyStatus();

        Task<IList<ConfigIssue>> VerifyGlobalConfig();

        HardwareBoardTypes HardwareBoard { get; }
    }
}
