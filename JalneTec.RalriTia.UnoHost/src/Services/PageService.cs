/*
 * Resolves a required page of any type from the service provider.
 */
namespace JalneTec.RalriTia.Services;

public class PageService(IServiceProvider services)
{
    public T GetRequiredPage<T>() where T : notnull => services.GetRequiredService<T>();
}
