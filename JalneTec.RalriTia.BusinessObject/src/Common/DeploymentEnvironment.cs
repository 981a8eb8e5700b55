namespace JalneTec.RalriTia.Common
{
    /// <summary>
    /// Where the program runs. The embedded device runs under Balena; the code names it Balena, Arm
    /// and Embedded.
    /// </summary>
    public enum DeploymentEnvironment
    {
        Balena,
        Snap,
        MacOS,
        macOSApp,
        WindowsX64,
        WindowsARM64,
        Arm = Balena,
        Embedded = Balena,
    }
}
