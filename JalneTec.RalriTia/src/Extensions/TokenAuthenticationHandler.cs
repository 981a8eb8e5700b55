/*
 * Reads the Authorization header and checks the token through IServerOperations, which it takes
 * from the request's services. It tries the token as a user token first and as an API key second.
 * On success it builds a principal whose only claim is a name, under the Token scheme.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using JalneTec.RalriTia.Interfaces;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace JalneTec.RalriTia.Extensions;

/// <summary>
/// Signs a request in from "Authorization: Bearer &lt;token&gt;": a user token gives the identity name
/// USR&lt;userId&gt; (read by AuditInfoFilter), else an API key gives API&lt;apiId&gt;
/// </summary>
public class TokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Token";

    public TokenAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        // A missing header, or one that is not a bearer header, gives NoResult rather than Fail,
        // so the request is left unauthenticated instead of rejected here.
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();
        // The prefix match ignores case and the rest is trimmed. For example, "bearer  abc " gives
        // the token "abc".
        var token = header["Bearer ".Length..].Trim();
        var serverOperations = Context.RequestServices.GetRequiredService<IServerOperations>();

        string name;
        var user = await serverOperations.GetUserFromToken(token);
        if (user != null)
        {
            name = $"USR{user.UserId}";
        }
        else
        {
            try
            {
                // Reached only when no user matches, so a token that is valid as both resolves to
                // the user.
                name = $"API{(await serverOperations.AuthenticateApi(token)).ApiId}";
            }
            catch (InvalidOperationException)
            {
                // No live API account has this key
                return AuthenticateResult.Fail("Invalid token");
            }
        }

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, name)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}
