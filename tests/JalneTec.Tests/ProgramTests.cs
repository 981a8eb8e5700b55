/*
 * Checks that starting the program throws an "instance is already running" error while another
 * handle holds the single-instance lock file in the temp folder.
 */
using JalneTec.RalriTia;

namespace JalneTec.Tests;

public class ProgramTests
{
    [Fact]
    public async Task SecondStartWhileLockIsHeldFails()
    {
        // Hold the single-instance lock as another copy would; a running program may already hold it
        var lockFolder = Path.Combine(Path.GetTempPath(), "RalriTiaTemp");
        Directory.CreateDirectory(lockFolder);
        FileStream? otherCopy = null;
        try
        {
            // If a running copy already holds the lock, this open fails and otherCopy stays null;
            // that copy's lock serves the test instead, and using on null is allowed.
            otherCopy = new FileStream(Path.Combine(lockFolder, "app.instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
        }

        using (otherCopy)
        {
            var e = await Assert.ThrowsAsync<InvalidOperationException>(Startup.Start);
            Assert.Contains("instance is already running", e.Message);
        }
    }
}
