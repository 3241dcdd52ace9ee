/*
 * Runs the two identity capabilities as workflow steps. Each executor resolves its node settings,
 * validates the required values, returns a fixed result in dry-run mode, and otherwise makes its
 * HTTP calls on a short-lived HttpClient over a shared handler. The Azure AD path first exchanges
 * client credentials for a token at the login endpoint, then posts an invitation to Microsoft
 * Graph with that bearer token. The Okta path posts a single create-user request authenticated
 * with the API token. Both map non-success statuses to FailHttp, exceptions to FailUser, and
 * success bodies to the output keys declared in IdentityConnectorDefinition.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Connector.Business.Identity;
using Dalsavik.Core.Connectors;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.Identity;

/// <summary>
/// Matched to the "azureAdInviteUser" capability through the ConnectorId and CapabilityId pair
/// below.
/// </summary>
public sealed class AzureAdInviteUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "identity";
    public override string CapabilityId => "azureAdInviteUser";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        // The resolved input is passed to each ResolveSettingWithGlobalVariablesAsync call below.
        // The redirectUrl, timeoutMs, loginUrl and graphUrl settings bypass that call and are used
        // as stored.
        var input = ResolveInput(node, ctx);

        var tenantId = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("tenantId")?.ToString(), input, ctx, ct);
        var clientId = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("clientId")?.ToString(), input, ctx, ct);
        var clientSecret = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("clientSecret")?.ToString(), input, ctx, ct);
        var email = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("email")?.ToString(), input, ctx, ct);
        var displayName = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("displayName")?.ToString(), input, ctx, ct);
        // Only a missing setting falls back here and an empty string is kept, unlike loginUrl and
        // graphUrl below, which also replace empty values.
        var redirectUrl = s.GetValueOrDefault("redirectUrl")?.ToString() ?? "https://myapps.microsoft.com";
        // A missing or non-numeric value such as "20s" gives 20000. A parsed 0 reaches the
        // HttpClient Timeout setter, which rejects it and sends control to the catch block.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var parsedTimeout) ? parsedTimeout : 20000;
        // Optional address overrides (sovereign clouds, proxies); empty keeps the public endpoints.
        var loginUrl = (s.GetValueOrDefault("loginUrl")?.ToString() is { Length: > 0 } lu ? lu : "https://login.microsoftonline.com").TrimEnd('/');
        // TrimEnd keeps the later joins to a single slash, so an endpoint ending in "/" followed
        // by "/v1.0/invitations" does not produce "//".
        var graphUrl = (s.GetValueOrDefault("graphUrl")?.ToString() is { Length: > 0 } gu ? gu : "https://graph.microsoft.com").TrimEnd('/');

        // Credentials are checked before the user fields, so a node missing both reports the
        // credential message. Both checks run before the dry-run branch, so a dry run still fails
        // on missing values.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Azure AD tenant ID, client ID, and client secret are required.");
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(displayName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "User email and display name are required.");

        // Returns the given email and a placeholder redeem URL without any network call.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                invitedUserEmail = email,
                inviteRedeemUrl = "https://login.microsoftonline.com/redeem?dryRun=true",
                ok = true,
                _dryRun = true
            });
        }

        try
        {
            // With disposeHandler: false, this client can be disposed at the end of the call while
            // SharedHttpHandler.Instance stays usable. The timeout applies to each request on this
            // client, including both the token request and the invitation.
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            // The token request goes out before the Authorization header is set, so it carries
            // only the form credentials. Any token failure throws and ends in the catch below.
            var accessToken = await GetAccessTokenAsync(http, loginUrl, tenantId, clientId, clientSecret, ct);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var inviteBody = new
            {
                invitedUserEmailAddress = email,
                inviteRedirectUrl = redirectUrl,
                sendInvitationMessage = true,
                invitedUserDisplayName = displayName
            };

            using var content = new StringContent(JsonSerializer.Serialize(inviteBody), Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync($"{graphUrl}/v1.0/invitations", content, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, raw, HttpUserMessage(resp.StatusCode, "invite the Azure AD user"));

            var json = JsonSerializer.Deserialize<JsonElement>(raw);
            // When fields are missing or null, the result falls back to the requested email and an
            // empty redeem URL instead of failing. A property of a non-string type makes GetString
            // throw, which the catch turns into FailUser.
            var invitedUserEmail = json.TryGetProperty("invitedUserEmailAddress", out var ie) ? ie.GetString() ?? email : email;
            var inviteRedeemUrl = json.TryGetProperty("inviteRedeemUrl", out var ir) ? ir.GetString() ?? "" : "";

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                invitedUserEmail,
                inviteRedeemUrl,
                ok = true
            });
        }
        catch (Exception ex)
        {
            // Token failures, timeouts, cancellation and malformed JSON all end here with the same
            // user message, and the exception itself is passed to FailUser.
            return FailUser(node, "Unable to invite the Azure AD user. Check app registration permissions (User.Invite.All) and credentials.", ex);
        }
    }

    /// <summary>
    /// Performs a client-credentials grant and returns the access_token string. It throws
    /// InvalidOperationException on a non-success status or a null token, and a body without
    /// access_token makes GetProperty throw KeyNotFoundException. The scope is fixed and does not
    /// follow the graphUrl override.
    /// </summary>
    private static async Task<string> GetAccessTokenAsync(
        HttpClient http, string loginUrl, string tenantId, string clientId, string clientSecret, CancellationToken ct)
    {
        var tokenUrl = $"{loginUrl}/{tenantId}/oauth2/v2.0/token";
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["scope"] = "https://graph.microsoft.com/.default"
        };

        using var content = new FormUrlEncodedContent(form);
        using var resp = await http.PostAsync(tokenUrl, content, ct);
        var raw = await resp.Content.ReadAsStringAsync(ct);

        // Only the numeric status goes into the message; the response body is left out.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Azure AD token request failed ({(int)resp.StatusCode}).");

        var json = JsonSerializer.Deserialize<JsonElement>(raw);
        return json.GetProperty("access_token").GetString()
               ?? throw new InvalidOperationException("Azure AD token response missing access_token.");
    }
}

/// <summary>
/// Matched to "oktaCreateUser" the same way as the Azure executor, but it makes one request and
/// needs no token exchange.
/// </summary>
public sealed class OktaCreateUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "identity";
    public override string CapabilityId => "oktaCreateUser";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);

        // Trim and TrimEnd run only on a non-null result, so a null stays null and fails the check
        // below. Removing a trailing slash lets the users path join cleanly.
        var domain = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("domain")?.ToString(), input, ctx, ct))?.Trim().TrimEnd('/');
        var apiToken = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("apiToken")?.ToString(), input, ctx, ct);
        var email = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("email")?.ToString(), input, ctx, ct);
        var firstName = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("firstName")?.ToString(), input, ctx, ct);
        var lastName = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("lastName")?.ToString(), input, ctx, ct);
        // Same parsing rule as the Azure executor, with 15000 as the fallback.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var parsedTimeout) ? parsedTimeout : 15000;

        // Checks run in the order domain, token, then profile fields, and each failure has its own
        // message. All of them run before the dry-run branch.
        if (string.IsNullOrWhiteSpace(domain))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Okta domain is required.");
        if (string.IsNullOrWhiteSpace(apiToken))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Okta API token is required.");
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Email, first name, and last name are required.");

        // Returns a fixed placeholder id with status STAGED and the given email as login, without
        // contacting Okta.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                userId = "00u-dryrun",
                login = email,
                status = "STAGED",
                ok = true,
                _dryRun = true
            });
        }

        // A domain with no "://" gets an https scheme prepended, so the placeholder
        // yourcompany.okta.com gains it before /api/v1/users is appended, while a domain that
        // already has a scheme is kept as given. The activate=false query creates the user without
        // activating it, which matches the STAGED fallback below.
        var usersUrl = $"{(domain.Contains("://", StringComparison.Ordinal) ? domain : "https://" + domain)}/api/v1/users?activate=false";
        var createBody = new
        {
            profile = new
            {
                firstName,
                lastName,
                email,
                login = email
            }
        };

        try
        {
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            // Okta API tokens go in the Authorization header under the SSWS scheme rather than
            // Bearer.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("SSWS", apiToken);

            using var content = new StringContent(JsonSerializer.Serialize(createBody), Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(usersUrl, content, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, raw, HttpUserMessage(resp.StatusCode, "create the Okta user"));

            var json = JsonSerializer.Deserialize<JsonElement>(raw);
            // When fields are missing or null, the result falls back to an empty id, the requested
            // email as login, and STAGED as status. This way a sparse body still yields every
            // output key.
            var userId = json.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
            var login = json.TryGetProperty("profile", out var profile) && profile.TryGetProperty("login", out var loginProp)
                ? loginProp.GetString() ?? email : email;
            var status = json.TryGetProperty("status", out var statusProp) ? statusProp.GetString() ?? "STAGED" : "STAGED";

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                userId,
                login,
                status,
                ok = true
            });
        }
        catch (Exception ex)
        {
            // As in the Azure executor, every exception, timeouts included, becomes one user
            // message, and the exception is passed to FailUser.
            return FailUser(node, "Unable to create the Okta user. Check domain, API token, and profile fields.", ex);
        }
    }
}
