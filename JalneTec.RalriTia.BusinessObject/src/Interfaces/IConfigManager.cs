/*
 * Contract for the component that holds host and output configuration, licensing state and
 * configuration issues. Host and output configuration each use the same load, save and replace
 * trio. Both load methods take a flag that also refreshes the dependent managers. Changes are
 * announced through ConfigUpdated, and license checks feed the LicenseNagRequested and
 * LicenseActivated streams.
 */
using Haukcode.Reactive.Linq;
using Meadow;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive;
using System.Threading.Tasks;

namespace JalneTec.RalriTia.BusinessObject.Interfaces
{
    public interface IConfigManager
    {
        /// <summary>
        /// Write-only: these collaborators are handed in after construction and cannot be read back
        /// through this interface.
        /// </summary>
        IIoManager IoManager { set; }
        ISessionManager SessionManager { set; }

        HostConfig CurrentHostConfig { get; }
        string GetProductFileName();
        string ProductName { get; }

        OutputConfig CurrentOutputConfig { get; }

        string OutputConfigFilename { get; }
        string HostConfigFilename { get; }
        string DeviceName { get; set; }

        bool FirstStart { get; }
        bool HasLightingLicense { get; }
        bool HasDemoLicense { get; }
        HashSet<string> LicenseFeatures { get; }
        bool HasWhiteLabelLicense { get; }

        IDictionary<string, string> DeviceTags { get; set; }

        // Configuration Issues
        Task SetConfigIssues(IList<ConfigIssue> configIssues);
        void AddConfigIssue(ConfigIssue configIssue);
        /// <summary>
        /// Removal is keyed by the issue's code string, so callers do not need to keep the original
        /// ConfigIssue instance.
        /// </summary>
        void RemoveConfigIssue(string code);
        IReadOnlyList<ConfigIssue> ConfigIssues { get; }

        // Host Configuration
        void LoadHostConfig(bool updateManagers);
        void SaveHostConfig();
        void UpdateHostConfig(HostConfig value);

        // Output Configuration
        void LoadOutputConfig(bool updateManagers);
        void SaveOutputConfig();
        void UpdateOutputConfig(OutputConfig value);

        Task<NetworkInterfaceSettings> GetNetworkInterfaceSettings();

        void UpdateManagers();
        void InitializeOutputs();

        Task<AuthenticationStatuses> ConnectToRemoteServer();

        IObservable<bool> ConfigUpdated { get; }
        string FullAcnSourceName { get; }

        bool HasSeriousConfigIssues { get; }

        string GetCurrentVersion(bool includeReleaseDate, CultureInfo cultureInfo = null);

        Task<bool> UpdateLicenseOnline();
        bool ClearLicense();
        (bool isValid, LicenseSignaturePayload payload) ValidateLicense();
        string CurrentHardwareId { get; }
        void IncrementStartupCount();

        void EvaluateLicenseNag();
        IObservable<bool> LicenseNagRequested { get; }
        IObservable<bool> LicenseActivated { get; }
    }
}
