// Stand-in for the Okta Users API (POST /api/v1/users) and for Azure AD: the Microsoft identity platform
// token endpoint (POST /{tenant}/oauth2/v2.0/token, client credentials) and Microsoft Graph invitations
// (POST /v1.0/invitations). Used by the Identity connector (036). Users, clients and tokens live in memory.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.IdentityApi;

public sealed class IdentityApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string BaseUrl { get; }
    /// <summary>Okta API token accepted in the SSWS header.</summary>
    public string OktaToken { get; set; } = "okta-test-token";
    /// <summary>Azure AD app registrations: client id to secret.</summary>
    public ConcurrentDictionary<string, string> AzureClients { get; } = new();
    public ConcurrentDictionary<string, JsonElement> OktaUsers { get; } = new();
    public ConcurrentDictionary<string, string> Invitations { get; } = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();

    private IdentityApiServer(WebApplication app) { _app = app; BaseUrl = app.Urls.First(); }

    public static async Task<IdentityApiServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        IdentityApiServer? self = null;

        app.MapPost("/api/v1/users", async (HttpContext c) =>
        {
            if (c.Request.Headers.Authorization != $"SSWS {self!.OktaToken}")
                return Results.Json(new { errorCode = "E0000011", errorSummary = "Invalid token provided" }, statusCode: 401);
            using var doc = await JsonDocument.ParseAsync(c.Request.Body);
            if (!doc.RootElement.TryGetProperty("profile", out var profile) || !profile.TryGetProperty("login", out var loginEl))
                return Results.Json(new { errorCode = "E0000001", errorSummary = "Api validation failed: login" }, statusCode: 400);
            var login = loginEl.GetString()!;
            if (self.OktaUsers.ContainsKey(login))
                return Results.Json(new { errorCode = "E0000001", errorSummary = "login: An object with this field already exists" }, statusCode: 400);
            var activate = !string.Equals(c.Request.Query["activate"], "false", StringComparison.OrdinalIgnoreCase);
            var id = "00u" + Convert.ToHexString(Guid.NewGuid().ToByteArray())[..17].ToLowerInvariant();
            self.OktaUsers[login] = profile.Clone();
            // Status is PROVISIONED even when credentials carry a password, where Okta would make
            // the user ACTIVE.
            return Results.Json(new { id, status = activate ? "PROVISIONED" : "STAGED", profile = profile.Clone() });
        });

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var clientId = form["client_id"].ToString();
            if (form["grant_type"] != "client_credentials" || !self!.AzureClients.TryGetValue(clientId, out var secret) || secret != form["client_secret"])
                return Results.Json(new { error = "invalid_client", error_description = "AADSTS7000215: Invalid client secret provided." }, statusCode: 401);
            // Tokens are random base64 rather than JWTs and never expire here, despite expires_in.
            var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            self._tokens[token] = $"{tenant}/{clientId}";
            return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = token });
        });

        app.MapPost("/v1.0/invitations", async (HttpContext c) =>
        {
            var auth = c.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !self!._tokens.ContainsKey(auth[7..]))
                return Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is empty or invalid." } }, statusCode: 401);
            using var doc = await JsonDocument.ParseAsync(c.Request.Body);
            // inviteRedirectUrl is optional here, though Graph requires it.
            var email = doc.RootElement.GetProperty("invitedUserEmailAddress").GetString()!;
            var id = Guid.NewGuid().ToString();
            self.Invitations[email] = id;
            return Results.Json(new
            {
                id,
                invitedUserEmailAddress = email,
                invitedUserDisplayName = doc.RootElement.TryGetProperty("invitedUserDisplayName", out var dn) ? dn.GetString() : null,
                inviteRedirectUrl = doc.RootElement.TryGetProperty("inviteRedirectUrl", out var ru) ? ru.GetString() : null,
                inviteRedeemUrl = $"{self.BaseUrl}/redeem?id={id}&email={Uri.EscapeDataString(email)}",
                status = "PendingAcceptance"
            }, statusCode: 201);
        });

        await app.StartAsync();
        self = new IdentityApiServer(app);
        return self;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
