/*
 * Entry point. On Balena deployments it first checks the config file, then runs startup, and only
 * then builds and runs the web host. It returns 1 without starting the host when startup throws
 * InvalidOperationException.
 */
using JalneTec.RalriTia.Common;

namespace JalneTec.RalriTia;

public class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Balena)
        {
            Startup.CheckForConfigFile();
        }

        try
        {
            await Startup.Start();
        }
        catch (InvalidOperationException e)
        {
            // Another copy holds the single-instance lock
            await Console.Error.WriteLineAsync(e.Message);
            return 1;
        }

        var app = WebStartup.Build(args);
        await app.RunAsync();
        return 0;
    }
}
