/*
 * Declares an asynchronous call that returns a screenshot as a raw byte array.
 */
namespace JalneTec.RalriTia.Interfaces;

public interface IScreenshotProvider
{
    System.Threading.Tasks.Task<byte[]> TakeScreenshot();
}
