// Stand-in for the NuGet package AspNet.Security.OAuth.LinkedIn (not served here).
// Holds only AddLinkedIn and the options the Dalsavik cloud sets; it is the framework's
// generic OAuth handler pointed at LinkedIn's OAuth 2.0 / OpenID endpoints. The provider
// is only registered when Authentication:External:LinkedIn is configured.
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.Extensions.DependencyInjection;

namespace AspNet.Security.OAuth.LinkedIn;

public class LinkedInAuthenticationOptions : OAuthOptions
{
    public LinkedInAuthenticationOptions()
    {
        AuthorizationEndpoint = "https://www.linkedin.com/oauth/v2/authorization";
        TokenEndpoint = "https://www.linkedin.com/oauth/v2/accessToken";
        UserInformationEndpoint = "https://api.linkedin.com/v2/userinfo";
        CallbackPath = "/signin-linkedin";
        ClaimActions.MapJsonKey(ClaimTypes.NameIdentifier, "sub");
        ClaimActions.MapJsonKey(ClaimTypes.Name, "name");
        ClaimActions.MapJsonKey(ClaimTypes.GivenName, "given_name");
        ClaimActions.MapJsonKey(ClaimTypes.Surname, "family_name");
        ClaimActions.MapJsonKey(ClaimTypes.Email, "email");
    }
}

public static class LinkedInAuthenticationExtensions
{
    /// <summary>
    /// Only the overload with an explicit scheme; the package also offers overloads that use its
    /// default scheme and display name.
    /// </summary>
    public static AuthenticationBuilder AddLinkedIn(this AuthenticationBuilder builder, string scheme,
        Action<LinkedInAuthenticationOptions> configure)
        => builder.AddOAuth<LinkedInAuthenticationOptions, LinkedInAuthenticationHandler>(scheme, "LinkedIn", configure);
}

/// <summary>OAuth handler that reads the signed-in member from the userinfo endpoint.</summary>
public class LinkedInAuthenticationHandler(
    Microsoft.Extensions.Options.IOptionsMonitor<LinkedInAuthenticationOptions> options,
    Microsoft.Extensions.Logging.ILoggerFactory logger,
    System.Text.Encodings.Web.UrlEncoder encoder)
    : OAuthHandler<LinkedInAuthenticationOptions>(options, logger, encoder)
{
    protected override async Task<AuthenticationTicket> CreateTicketAsync(ClaimsIdentity identity,
        AuthenticationProperties properties, OAuthTokenResponse tokens)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Options.UserInformationEndpoint);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        using var response = await Backchannel.SendAsync(request, Context.RequestAborted);
        response.EnsureSuccessStatusCode();
        using var user = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(Context.RequestAborted));
        var context = new OAuthCreatingTicketContext(new ClaimsPrincipal(identity), properties, Context, Scheme, Options,
            Backchannel, tokens, user.RootElement);
        context.RunClaimActions();
        await Events.CreatingTicket(context);
        return new AuthenticationTicket(context.Principal!, context.Properties, Scheme.Name);
    }
}
