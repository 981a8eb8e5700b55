using System.Runtime.InteropServices;

namespace JalneTec.RalriTia.Common
{
    /// <summary>
    /// The platform, worked out once from the environment: Balena and Snap variables, OS and architecture.
    /// </summary>
    public class PlatformEnvironment
    {
        public static PlatformEnvironment Current { get; } = new PlatformEnvironment();

        public DeploymentEnvironment Deployment { get; }

        public bool IsSnap { get; } = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SNAP"));

        public bool IsLinux { get; } = OperatingSystem.IsLinux();

        public bool IsMacOS { get; } = OperatingSystem.IsMacOS();

        private PlatformEnvironment()
        {
            if (OperatingSystem.IsWindows())
            {
                Deployment = RuntimeInformation.OSArchitecture == Architecture.Arm64
                    ? DeploymentEnvironment.WindowsARM64
                    : DeploymentEnvironment.WindowsX64;
            }
            else if (IsMacOS)
            {
                // An app bundle runs from <name>.app/Contents/MacOS
                Deployment = AppContext.BaseDirectory.Contains(".app/Contents/")
                    ? DeploymentEnvironment.macOSApp
                    : DeploymentEnvironment.MacOS;
            }
            else if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BALENA_DEVICE_UUID")))
            {
                Deployment = DeploymentEnvironment.Balena;
            }
            else
            {
                // Desktop Linux, in a snap or run from a build
                Deployment = DeploymentEnvironment.Snap;
            }
        }
    }
}
