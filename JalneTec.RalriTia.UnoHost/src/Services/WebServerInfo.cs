using JalneTec.RalriTia.BusinessObject.Interfaces;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The port the program's web server listens on, else the configured local HTTP port.
/// </summary>
public class WebServerInfo(IServer server, IConfigManager configManager) : IWebServerInfo
{
    public int HttpPort =>
        server.Features.Get<IServerAddressesFeature>()?.Addresses.Select(a => new Uri(a.Replace("*", "localhost").Replace("+", "localhost"))).FirstOrDefault(u => u.Scheme == "http")?.Port
        ?? configManager.CurrentHostConfig.LocalHttpPort;
}
