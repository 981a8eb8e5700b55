/*
 * Creates a new HttpClient on every call, with a 30-second request timeout.
 */
namespace JalneTec.RalriTia.Common
{
    public static class HttpClientHelper
    {
        public static HttpClient CreateClient()
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }
    }
}
