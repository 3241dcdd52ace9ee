/*
 * Registers the services and authentication schemes for signing in with Google, Microsoft,
 * LinkedIn and Azure AD. AddDalsavikExternalAuthCore binds ExternalAuthOptions and adds the
 * provider catalog and both stores as singletons. AddDalsavikExternalAuthProviders reads the same
 * configuration section directly and adds a scheme only for each provider that is enabled and has
 * both an id and a secret. Every provider gets a fixed callback path. When a public base URL is
 * configured, the redirect URI sent to the provider can be rewritten to that origin.
 * ResolveOAuthScheme maps a provider id to the scheme names registered here.
 */
using AspNet.Security.OAuth.LinkedIn;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.MicrosoftAccount;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dalsavik.Core;

namespace Dalsavik.Cloud.Services.Auth;

public static class ExternalAuthenticationExtensions
{
    /// <summary>Cookie scheme used briefly for the OAuth dance before handoff to API/Identity.</summary>
    public const string ExternalCookieScheme = "Dalsavik.External";

    /// <summary>
    /// Each path must match the CallbackPath set on its scheme below. An id that normalizes to none
    /// of the four cases throws InvalidOperationException, and the message quotes the raw id.
    /// </summary>
    public static string GetOAuthCallbackPath(string providerId)
    {
        return ExternalAuthProviderIds.Normalize(providerId) switch
        {
            "google" => "/signin-google",
            "microsoft" => "/signin-microsoft",
            "linkedin" => "/signin-linkedin",
            "azuread" => "/signin-azuread",
            _ => throw new InvalidOperationException($"Unknown external auth provider '{providerId}'.")
        };
    }

    /// <summary>
    /// The path embeds the normalized id; an id that normalizes to "google" gives
    /// "/api/auth/external/google/finish".
    /// </summary>
    public static string GetExternalFinishPath(string providerId)
        => $"/api/auth/external/{ExternalAuthProviderIds.Normalize(providerId)}/finish";

    public static IServiceCollection AddDalsavikExternalAuthCore(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The lambda runs when the options are first resolved. The section's PublicBaseUrl wins,
        // and the top-level key is used only when it is null, so an empty string in the section is
        // kept.
        services.Configure<ExternalAuthOptions>(options =>
        {
            configuration.GetSection("Authentication:External").Bind(options);
            options.PublicBaseUrl ??= configuration["Authentication:PublicBaseUrl"];
        });

        services.AddSingleton<ExternalAuthProviderCatalog>();
        services.AddSingleton<ExternalAuthCompletionStore>();
        services.AddSingleton<ExternalAuthChallengeStore>();

        return services;
    }

    public static AuthenticationBuilder AddDalsavikExternalAuthProviders(
        this AuthenticationBuilder builder,
        IConfiguration configuration,
        string signInScheme)
    {
        var section = configuration.GetSection("Authentication:External");
        // These options are read once, at registration, apart from the IOptions binding above. A
        // missing section gives defaults with every provider disabled.
        var options = section.Get<ExternalAuthOptions>() ?? new ExternalAuthOptions();

        // When this check fails, no "Google" scheme exists, although ResolveOAuthScheme still
        // returns that name.
        if (IsConfigured(options.Google))
        {
            var publicBase = ResolveConfiguredPublicBase(configuration, options);
            builder.AddGoogle("Google", google =>
            {
                google.SignInScheme = signInScheme;
                google.ClientId = options.Google.ClientId;
                google.ClientSecret = options.Google.ClientSecret;
                google.CallbackPath = GetOAuthCallbackPath("google");
                // Lax lets the correlation cookie come back on the top-level redirect from the
                // provider. SameAsRequest marks it Secure only on HTTPS requests.
                google.CorrelationCookie.SameSite = SameSiteMode.Lax;
                google.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                BindCanonicalOAuthRedirect(google.Events, publicBase, google.CallbackPath);
            });
        }

        if (IsConfigured(options.Microsoft))
        {
            var publicBase = ResolveConfiguredPublicBase(configuration, options);
            builder.AddMicrosoftAccount("Microsoft", ms =>
            {
                ms.SignInScheme = signInScheme;
                ms.ClientId = options.Microsoft.ClientId;
                ms.ClientSecret = options.Microsoft.ClientSecret;
                ms.CallbackPath = GetOAuthCallbackPath("microsoft");
                ms.CorrelationCookie.SameSite = SameSiteMode.Lax;
                ms.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                BindCanonicalOAuthRedirect(ms.Events, publicBase, ms.CallbackPath);
            });
        }

        if (IsConfigured(options.LinkedIn))
        {
            var publicBase = ResolveConfiguredPublicBase(configuration, options);
            builder.AddLinkedIn("LinkedIn", linkedIn =>
            {
                linkedIn.SignInScheme = signInScheme;
                linkedIn.ClientId = options.LinkedIn.ClientId;
                linkedIn.ClientSecret = options.LinkedIn.ClientSecret;
                // These scopes are added to the handler's existing ones, not swapped in for them.
                linkedIn.Scope.Add("openid");
                linkedIn.Scope.Add("profile");
                linkedIn.Scope.Add("email");
                linkedIn.CallbackPath = GetOAuthCallbackPath("linkedin");
                linkedIn.CorrelationCookie.SameSite = SameSiteMode.Lax;
                linkedIn.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                BindCanonicalOAuthRedirect(linkedIn.Events, publicBase, linkedIn.CallbackPath);
            });
        }

        if (IsConfigured(options.AzureAd))
        {
            var publicBase = ResolveConfiguredPublicBase(configuration, options);
            // A blank TenantId falls back to "common", and the authority URL is built from it.
            var tenant = string.IsNullOrWhiteSpace(options.AzureAd.TenantId) ? "common" : options.AzureAd.TenantId;
            builder.AddOpenIdConnect("AzureAd", oidc =>
            {
                oidc.SignInScheme = signInScheme;
                oidc.Authority = $"https://login.microsoftonline.com/{tenant}/v2.0";
                oidc.ClientId = options.AzureAd.ClientId;
                oidc.ClientSecret = options.AzureAd.ClientSecret;
                oidc.ResponseType = "code";
                oidc.SaveTokens = true;
                oidc.GetClaimsFromUserInfoEndpoint = true;
                // Clear runs first so that only these three scopes are requested.
                oidc.Scope.Clear();
                oidc.Scope.Add("openid");
                oidc.Scope.Add("profile");
                oidc.Scope.Add("email");
                oidc.CallbackPath = GetOAuthCallbackPath("azuread");
                oidc.CorrelationCookie.SameSite = SameSiteMode.Lax;
                oidc.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                // OpenID Connect raises a different event from the OAuth handlers, so the redirect
                // is set on the protocol message here. Assigning the handler replaces any handler
                // already set, rather than chaining to it.
                if (!string.IsNullOrWhiteSpace(publicBase))
                {
                    var canonical = publicBase.TrimEnd('/') + oidc.CallbackPath.Value;
                    oidc.Events.OnRedirectToIdentityProvider = ctx =>
                    {
                        if (DalsavikPublicOrigin.ShouldForceOAuthRedirectUri(ctx.HttpContext.Request.Host.Host, publicBase))
                            ctx.ProtocolMessage.RedirectUri = canonical;
                        return Task.CompletedTask;
                    };
                }
            });
        }

        return builder;
    }

    /// <summary>
    /// The configured URL is trimmed and its trailing slashes removed, so appending a callback path
    /// that starts with '/' never doubles the slash. A blank value stays blank and is caught later
    /// by IsNullOrWhiteSpace.
    /// </summary>
    private static string? ResolveConfiguredPublicBase(IConfiguration configuration, ExternalAuthOptions options)
        => (options.PublicBaseUrl ?? configuration["Authentication:PublicBaseUrl"])?.Trim().TrimEnd('/');

    /// <summary>
    /// Does nothing without a public base URL. Otherwise it wraps the existing handler: the
    /// redirect_uri is rewritten first, then control passes to the previous handler. When there is
    /// no previous handler, this code performs the redirect itself, since replacing the delegate
    /// would otherwise drop it.
    /// </summary>
    private static void BindCanonicalOAuthRedirect(OAuthEvents events, string? publicBaseUrl, PathString callbackPath)
    {
        if (string.IsNullOrWhiteSpace(publicBaseUrl))
            return;

        var canonical = publicBaseUrl.TrimEnd('/') + callbackPath.Value;
        var previous = events.OnRedirectToAuthorizationEndpoint;
        events.OnRedirectToAuthorizationEndpoint = async context =>
        {
            if (DalsavikPublicOrigin.ShouldForceOAuthRedirectUri(context.Request.Host.Host, publicBaseUrl))
                context.RedirectUri = ReplaceQueryParam(context.RedirectUri, "redirect_uri", canonical);

            if (previous != null)
                await previous(context);
            else
                context.Response.Redirect(context.RedirectUri);
        };
    }

    /// <summary>
    /// Splits off the fragment and returns the URL unchanged when it has no query. It replaces
    /// every pair whose key matches the name, compared decoded or still encoded and ignoring case,
    /// and appends the pair when none matches. For example, "/auth?a=1&amp;&amp;redirect_uri=old#f"
    /// becomes "/auth?a=1&amp;redirect_uri=NEW#f", where NEW is the escaped value. The empty pair
    /// is dropped along the way.
    /// </summary>
    private static string ReplaceQueryParam(string url, string name, string value)
    {
        if (string.IsNullOrWhiteSpace(url))
            return url;

        var fragmentIndex = url.IndexOf('#');
        var fragment = fragmentIndex >= 0 ? url[fragmentIndex..] : "";
        var body = fragmentIndex >= 0 ? url[..fragmentIndex] : url;
        var queryIndex = body.IndexOf('?');
        if (queryIndex < 0)
            return url;

        var basePath = body[..queryIndex];
        var pairs = body[(queryIndex + 1)..]
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .ToList();

        var found = false;
        var encodedName = Uri.EscapeDataString(name);
        var encodedValue = Uri.EscapeDataString(value);
        for (var i = 0; i < pairs.Count; i++)
        {
            // Splitting with a limit of 2 still yields the key for a pair that has no '='.
            var key = pairs[i].Split('=', 2)[0];
            if (string.Equals(Uri.UnescapeDataString(key), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, encodedName, StringComparison.OrdinalIgnoreCase))
            {
                pairs[i] = $"{encodedName}={encodedValue}";
                found = true;
            }
        }

        if (!found)
            pairs.Add($"{encodedName}={encodedValue}");

        return basePath + "?" + string.Join("&", pairs) + fragment;
    }

    public static AuthenticationBuilder AddDalsavikOnPremExternalCookie(this AuthenticationBuilder builder)
    {
        builder.AddCookie(ExternalCookieScheme, options =>
        {
            options.Cookie.Name = "dalsavik.external.auth";
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
            options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            // The cookie expires 15 minutes after it is issued, whatever the activity, and
            // HttpOnly keeps it hidden from page scripts.
            options.ExpireTimeSpan = TimeSpan.FromMinutes(15);
            options.SlidingExpiration = false;
        });

        return builder;
    }

    /// <summary>
    /// The returned names must match the scheme names passed to AddGoogle, AddMicrosoftAccount,
    /// AddLinkedIn and AddOpenIdConnect above.
    /// </summary>
    public static string ResolveOAuthScheme(string providerId)
    {
        return ExternalAuthProviderIds.Normalize(providerId) switch
        {
            "google" => "Google",
            "microsoft" => "Microsoft",
            "linkedin" => "LinkedIn",
            "azuread" => "AzureAd",
            _ => throw new InvalidOperationException($"Unknown external auth provider '{providerId}'.")
        };
    }

    /// <summary>
    /// There are two overloads because ProviderOptions and AzureAdOptions are unrelated types,
    /// though the test is the same: enabled, with a non-blank id and secret.
    /// </summary>
    private static bool IsConfigured(ProviderOptions o) =>
        o.Enabled && !string.IsNullOrWhiteSpace(o.ClientId) && !string.IsNullOrWhiteSpace(o.ClientSecret);

    private static bool IsConfigured(AzureAdOptions o) =>
        o.Enabled && !string.IsNullOrWhiteSpace(o.ClientId) && !string.IsNullOrWhiteSpace(o.ClientSecret);
}

/// <summary>
/// Bound from "Authentication:External"; each provider starts disabled, with empty credentials.
/// </summary>
public sealed class ExternalAuthOptions
{
    /// <summary>Optional public origin where OAuth is terminated.</summary>
    public string? PublicBaseUrl { get; set; }

    public ProviderOptions Google { get; set; } = new();
    public ProviderOptions Microsoft { get; set; } = new();
    public ProviderOptions LinkedIn { get; set; } = new();
    public AzureAdOptions AzureAd { get; set; } = new();
}

public sealed class ProviderOptions
{
    public bool Enabled { get; set; }
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
}

public sealed class AzureAdOptions
{
    public bool Enabled { get; set; }
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    /// <summary>
    /// This default matches the fallback used when registering the Azure AD scheme.
    /// </summary>
    public string TenantId { get; set; } = "common";
}
