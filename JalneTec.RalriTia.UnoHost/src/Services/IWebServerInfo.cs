/*
 * Exposes an HTTP port number as a read-only integer.
 */
namespace JalneTec.RalriTia.Services;

public interface IWebServerInfo
{
    int HttpPort { get; }
}
