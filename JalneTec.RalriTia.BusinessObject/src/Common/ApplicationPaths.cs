namespace JalneTec.RalriTia.Common
{
    public static class ApplicationPaths
    {
        /// <summary>
        /// The folder for the program's data: /data on Balena, the snap's user data in a snap, else the
        /// user's local application data.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Balena)
                {
                    return "/data";
                }

                if (PlatformEnvironment.Current.IsSnap)
                {
                    return Environment.GetEnvironmentVariable("SNAP_USER_COMMON") ?? Environment.GetEnvironmentVariable("SNAP_USER_DATA")!;
                }

                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriTia");
            }
        }

        public static string BaseApplicationFolder => AppContext.BaseDirectory;
    }
}
