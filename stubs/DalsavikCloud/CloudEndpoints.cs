// Stand-in for the Dalsavik cloud control plane: the routes the Api's CloudAuthClient, CloudExportClient,
// CloudShareLinkService and CloudConnectionHelper call, the Runtime's pairing and heartbeats, and the admin
// licence approval. Each one hands the request to the 001 service (or Identity) that does the work.
using System.Security.Cryptography;
using System.Text.Json;
using Dalsavik.Cloud.Data;
using Dalsavik.Cloud.Services;
using Dalsavik.Cloud.Services.Auth;
using Dalsavik.Core.Engine;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Dalsavik.Stubs.DalsavikCloud;

public static class CloudEndpoints
{
    public static void Map(WebApplication app)
    {
        // ── auth ──────────────────────────────────────────────
        app.MapPost("/api/auth/login", async (JsonElement body, UserManager<CloudUser> users, CloudSessionService sessions,
            AgentInstanceBindingService binding) =>
        {
            var user = await users.FindByEmailAsync(Str(body, "email") ?? "");
            if (user is null || !await users.CheckPasswordAsync(user, Str(body, "password") ?? ""))
                return Results.Json(new { error = "Invalid email or password." }, statusCode: 401);
            if (!LicenseGate.CanUseApplication(user))
                return Results.Json(new
                {
                    error = LicenseGate.GetBlockReason(user),
                    pendingApproval = user.LicenseApprovalStatus == RegistrationApproval.Pending,
                    licenseApprovalStatus = user.LicenseApprovalStatus,
                    licenseExpired = !user.IsLicenseValid
                }, statusCode: 403);
            // The licence answer comes first: a rejected registration is also locked out.
            if (await users.IsLockedOutAsync(user))
                return Results.Json(new { error = "This account is deactivated." }, statusCode: 403);
            user.LastLoginAt = DateTime.UtcNow;
            await users.UpdateAsync(user);
            // A Runtime pairing with the password sends clientType "agent": it gets agent credentials, as from agent-pair.
            if (string.Equals(Str(body, "clientType"), "agent", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(Str(body, "agentId")))
                return await PairAgentAsync(user, body, binding, sessions);
            var (session, refresh) = sessions.CreateSessionWithRefresh(user.Id, user.DisplayName, user.IsAdmin);
            return Results.Ok(AuthJson(user, session, refresh));
        });

        // Interactive refresh (single use); with agentId it rotates an agent session instead.
        app.MapPost("/api/auth/refresh", async (JsonElement body, UserManager<CloudUser> users, CloudSessionService sessions) =>
        {
            var token = Str(body, "refreshToken") ?? "";
            var agentId = Str(body, "agentId");
            var pair = string.IsNullOrWhiteSpace(agentId)
                ? sessions.RefreshInteractiveSession(token)
                : sessions.RefreshAgentSession(token, agentId);
            if (pair is null)
                return Results.Json(new { error = "Invalid or expired refresh token." }, statusCode: 401);
            var user = await users.FindByIdAsync(pair.Value.Session.UserId);
            if (user is null || !LicenseGate.CanUseApplication(user))
            {
                sessions.RemoveSession(pair.Value.Session.Token);
                return Results.Json(new { error = user is null ? "Unknown user." : LicenseGate.GetBlockReason(user) }, statusCode: 403);
            }
            return Results.Ok(AuthJson(user, pair.Value.Session, pair.Value.RefreshToken));
        });

        app.MapPost("/api/auth/logout", (HttpContext ctx, CloudSessionService sessions) =>
        {
            if (Session(ctx) is { } s) sessions.RemoveSession(s.Token);
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/api/auth/me", async (HttpContext ctx, UserManager<CloudUser> users) =>
            await WithUser(ctx, users, (user, s) => Results.Ok(AuthJson(user, s, null))));

        // A runtime agent pairs with the signed-in user: the agent is bound (plan cap) and gets its own session.
        app.MapPost("/api/auth/agent-pair", async (HttpContext ctx, JsonElement body, UserManager<CloudUser> users,
            AgentInstanceBindingService binding, CloudSessionService sessions) =>
            await WithUserAsync(ctx, users, (user, _) => PairAgentAsync(user, body, binding, sessions)));

        app.MapPost("/api/auth/register", async (JsonElement body, CloudRegistrationService registration) =>
        {
            var r = await registration.RegisterAsync(Str(body, "email") ?? "", Str(body, "password") ?? "",
                Str(body, "displayName"), Str(body, "licenseTier"));
            if (!r.Success)
                return Results.Json(new { error = r.Error }, statusCode: r.Conflict ? 409 : 400);
            if (r.PendingApproval)
                return Results.Ok(new { pendingApproval = true, message = r.Message, licenseTier = r.LicenseTier });
            return Results.Ok(AuthJson(r.User!, r.Session!, null));
        });

        // Completes a sign-up started through an external provider (the external cookie holds the login).
        app.MapPost("/api/auth/register-external", async (JsonElement body, SignInManager<CloudUser> signIn,
            CloudExternalAuthService external) =>
        {
            var info = await signIn.GetExternalLoginInfoAsync();
            var profile = info is null ? null : ExternalAuthClaims.ReadProfile(info.Principal, info.LoginProvider, info.ProviderKey);
            if (info is null || profile is null)
                return Results.Json(new { error = "No external sign-in is in progress." }, statusCode: 400);
            var r = await external.SignInOrRegisterAsync(profile, info.LoginProvider,
                LicenseTiers.Normalize(Str(body, "licenseTier")), register: true, info);
            if (r.PendingApproval) return Results.Ok(new { pendingApproval = true, message = r.PendingMessage });
            if (r.User is null) return Results.Json(new { error = r.Error }, statusCode: 400);
            return Results.Ok(external.CreateCompletionPayload(r.User, external.CreateSession(r.User)));
        });

        app.MapGet("/api/auth/providers", (ExternalAuthProviderCatalog catalog) => Results.Ok(catalog.GetEnabledProviders()));

        app.MapGet("/api/auth/external/{provider}/challenge", (string provider, ExternalAuthProviderCatalog catalog) =>
            catalog.IsProviderEnabled(provider)
                ? Results.Challenge(new Microsoft.AspNetCore.Authentication.AuthenticationProperties(),
                    [ExternalAuthenticationExtensions.ResolveOAuthScheme(provider)])
                : Results.Json(new { error = $"Sign-in with '{provider}' is not enabled." }, statusCode: 404));

        app.MapPost("/api/auth/external/complete", (JsonElement body, ExternalAuthCompletionStore store) =>
            store.Redeem(Str(body, "code") ?? "") is { } payload
                ? Results.Ok(payload)
                : Results.Json(new { error = "The sign-in code is invalid or expired." }, statusCode: 400));

        app.MapPost("/api/auth/change-password", async (HttpContext ctx, JsonElement body, UserManager<CloudUser> users) =>
            await WithUserAsync(ctx, users, async (user, _) =>
            {
                var r = await users.ChangePasswordAsync(user, Str(body, "currentPassword") ?? "", Str(body, "newPassword") ?? "");
                return r.Succeeded ? Results.Ok(new { ok = true }) : IdentityError(r);
            }));

        app.MapPost("/api/auth/forgot-password", async (HttpContext ctx, JsonElement body, UserManager<CloudUser> users, EmailService email) =>
        {
            var user = await users.FindByEmailAsync(Str(body, "email") ?? "");
            if (user is not null)
            {
                var token = await users.GeneratePasswordResetTokenAsync(user);
                var url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/reset-password?email={Uri.EscapeDataString(user.Email!)}&token={Uri.EscapeDataString(token)}";
                await email.SendPasswordResetEmailWithResultAsync(user.DisplayName, user.Email!, url);
            }
            // The same answer either way, so the route does not reveal which addresses exist.
            return Results.Ok(new { ok = true, message = "If the account exists, a reset link was sent." });
        });

        app.MapPost("/api/auth/reset-password", async (JsonElement body, UserManager<CloudUser> users, CloudSessionService sessions) =>
        {
            var user = await users.FindByEmailAsync(Str(body, "email") ?? "");
            if (user is null) return Results.Json(new { error = "Invalid reset link." }, statusCode: 400);
            var r = await users.ResetPasswordAsync(user, Str(body, "token") ?? "", Str(body, "newPassword") ?? "");
            if (!r.Succeeded) return IdentityError(r);
            sessions.RemoveSessionsForUser(user.Id);
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/auth/renew-license", async (HttpContext ctx, UserManager<CloudUser> users, LicenseRenewalService renewal) =>
            await WithUserAsync(ctx, users, async (user, _) =>
            {
                var (ok, error, pending, message) = await renewal.RequestRenewalAsync(user);
                return ok ? Results.Ok(new { ok, pendingApproval = pending, message, licenseExpiresAt = user.LicenseExpiresAt.ToString("O") })
                          : Results.Json(new { error }, statusCode: 400);
            }, requireLicence: false));

        app.MapGet("/api/auth/license-plan", async (HttpContext ctx, UserManager<CloudUser> users, LicenseChangeService change) =>
            await WithUserAsync(ctx, users, async (user, _) =>
            {
                var plan = await change.GetPlanAsync(user, ctx.RequestAborted);
                // limit / maxDevices are the plan's agent cap, as the Api's FetchPlanLimitAsync reads them.
                return Results.Ok(new { plan, limit = plan.CurrentLimit, maxDevices = plan.CurrentLimit });
            }, requireLicence: false));

        app.MapPost("/api/auth/change-license", async (HttpContext ctx, JsonElement body, UserManager<CloudUser> users, LicenseChangeService change) =>
            await WithUserAsync(ctx, users, async (user, _) =>
            {
                var (ok, error, pending, message, tier) = await change.RequestChangeAsync(user,
                    Str(body, "licenseTier") ?? Str(body, "tier") ?? "");
                return ok ? Results.Ok(new { ok, pendingApproval = pending, message, licenseTier = tier })
                          : Results.Json(new { error, licenseTier = tier }, statusCode: 400);
            }, requireLicence: false));

        app.MapGet("/api/auth/registration-status", async (string? email, LicenseApprovalService approval) =>
            await approval.FindByEmailAsync(email ?? "") is { } u
                ? Results.Ok(new
                {
                    email = u.Email, licenseTier = u.LicenseTier, licenseApprovalStatus = u.LicenseApprovalStatus,
                    licensePendingReason = u.LicensePendingReason, licenseRequestedTier = u.LicenseRequestedTier,
                    pendingApproval = u.LicenseApprovalStatus == RegistrationApproval.Pending
                })
                : Results.Json(new { error = "No registration for this email." }, statusCode: 404));

        app.MapGet("/api/auth/license-tiers", async (LicenseTierDefaultsService defaults) =>
        {
            var rows = await defaults.GetAllAsync();
            return Results.Ok(LicenseTiers.All.Select(t => new
            {
                id = t.Id, label = t.Label, description = t.Description,
                requiresApproval = LicenseTiers.RequiresAdminApproval(t.Id),
                maxAgents = rows.FirstOrDefault(d => d.TierId == t.Id)?.DefaultMaxAgents ?? TierLimits.GetMaxInstances(t.Id)
            }));
        });

        // ── admin: licence approval (admin-only) ──────────────
        app.MapPost("/api/admin/licenses/{id}/approve", async (HttpContext ctx, string id, UserManager<CloudUser> users, LicenseApprovalService approval) =>
            await WithAdminAsync(ctx, users, platform: true, async admin =>
                await approval.FindByIdAsync(id) is { } target
                    ? Outcome(await approval.ApproveAsync(target, admin.Email ?? admin.Id))
                    : Results.NotFound(new { error = "User not found." })));

        app.MapPost("/api/admin/licenses/{id}/reject", async (HttpContext ctx, string id, JsonElement body, UserManager<CloudUser> users, LicenseApprovalService approval) =>
            await WithAdminAsync(ctx, users, platform: true, async admin =>
                await approval.FindByIdAsync(id) is { } target
                    ? Outcome(await approval.RejectAsync(target, admin.Email ?? admin.Id, Str(body, "notes")))
                    : Results.NotFound(new { error = "User not found." })));

        // ── users (admin-only) ────────────────────────────────
        app.MapGet("/api/users", async (HttpContext ctx, UserManager<CloudUser> users) =>
            await WithAdminAsync(ctx, users, async admin =>
            {
                var platform = IsPlatformAdmin(ctx, admin);
                var all = await users.Users.Where(u => platform || u.Id == admin.Id || u.OwnerUserId == admin.Id)
                    .OrderBy(u => u.Email).ToListAsync();
                return Results.Ok(all.Select(UserJson));
            }));

        app.MapPost("/api/users", async (HttpContext ctx, JsonElement body, UserManager<CloudUser> users, LicenseTierDefaultsService defaults) =>
            await WithAdminAsync(ctx, users, async admin =>
            {
                var email = (Str(body, "email") ?? "").Trim();
                var user = new CloudUser
                {
                    UserName = email, Email = email, EmailConfirmed = true, OwnerUserId = admin.Id,
                    DisplayName = Str(body, "displayName") ?? email.Split('@')[0],
                    IsAdmin = string.Equals(Str(body, "role"), "Admin", StringComparison.OrdinalIgnoreCase)
                };
                await defaults.ApplyInternalUserDefaultsAsync(user);
                var r = await users.CreateAsync(user, Str(body, "password") ?? "");
                return r.Succeeded ? Results.Ok(UserJson(user)) : IdentityError(r);
            }));

        app.MapPut("/api/users/{id}/role", async (HttpContext ctx, string id, JsonElement body, UserManager<CloudUser> users, CloudSessionService sessions) =>
            await WithAdminAsync(ctx, users, async admin =>
            {
                if (await FindInTenantAsync(ctx, users, admin, id) is not { } user) return Results.NotFound(new { error = "User not found." });
                user.IsAdmin = string.Equals(Str(body, "role"), "Admin", StringComparison.OrdinalIgnoreCase);
                await users.UpdateAsync(user);
                sessions.UpdateRoleForActiveSessions(user.Id, user.IsAdmin);
                return Results.Ok(UserJson(user));
            }));

        app.MapDelete("/api/users/{id}", async (HttpContext ctx, string id, UserManager<CloudUser> users, CloudSessionService sessions) =>
            await WithAdminAsync(ctx, users, async admin =>
            {
                if (await FindInTenantAsync(ctx, users, admin, id) is not { } user) return Results.NotFound(new { error = "User not found." });
                await users.SetLockoutEnabledAsync(user, true);
                await users.SetLockoutEndDateAsync(user, DateTimeOffset.MaxValue);
                sessions.RemoveSessionsForUser(user.Id);
                return Results.Ok(UserJson(user));
            }));

        app.MapDelete("/api/users/{id}/permanent", async (HttpContext ctx, string id, UserManager<CloudUser> users, CloudSessionService sessions) =>
            await WithAdminAsync(ctx, users, async admin =>
            {
                if (await FindInTenantAsync(ctx, users, admin, id) is not { } user) return Results.NotFound(new { error = "User not found." });
                sessions.RemoveSessionsForUser(user.Id);
                var r = await users.DeleteAsync(user);
                return r.Succeeded ? Results.Ok(new { ok = true }) : IdentityError(r);
            }));

        app.MapPost("/api/users/{id}/reactivate", async (HttpContext ctx, string id, UserManager<CloudUser> users) =>
            await WithAdminAsync(ctx, users, async admin =>
            {
                if (await FindInTenantAsync(ctx, users, admin, id) is not { } user) return Results.NotFound(new { error = "User not found." });
                await users.SetLockoutEndDateAsync(user, null);
                return Results.Ok(UserJson(user));
            }));

        // The admin resets a user's password to a generated one, shown once; the user's sessions end.
        app.MapPost("/api/users/{id}/reset-password", async (HttpContext ctx, string id, UserManager<CloudUser> users, CloudSessionService sessions) =>
            await WithAdminAsync(ctx, users, async admin =>
            {
                if (await FindInTenantAsync(ctx, users, admin, id) is not { } user) return Results.NotFound(new { error = "User not found." });
                var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)) + "!Aa1";
                var r = await users.ResetPasswordAsync(user, await users.GeneratePasswordResetTokenAsync(user), password);
                if (!r.Succeeded) return IdentityError(r);
                sessions.RemoveSessionsForUser(user.Id);
                return Results.Ok(new { ok = true, temporaryPassword = password });
            }));

        // ── sessions ──────────────────────────────────────────
        app.MapGet("/api/sessions", async (HttpContext ctx, UserManager<CloudUser> users, CloudSessionService sessions) =>
            await WithUser(ctx, users, (user, _) => Results.Ok(sessions.GetAllSessions()
                .Where(s => IsPlatformAdmin(ctx, user) || s.UserId == user.Id)
                .Select(s => new
                {
                    sessionId = s.Token, userId = s.UserId, displayName = s.DisplayName, role = s.Role,
                    createdAt = s.CreatedAt.ToString("O"), expiresAt = s.ExpiresAt.ToString("O"),
                    isAgentSession = s.IsAgentSession, agentId = s.BoundAgentId
                }))));

        app.MapDelete("/api/sessions/{sessionId}", async (HttpContext ctx, string sessionId, UserManager<CloudUser> users, CloudSessionService sessions) =>
            await WithUser(ctx, users, (user, _) =>
            {
                var target = sessions.GetSession(sessionId);
                if (target is null) return Results.NotFound(new { error = "Session not found." });
                if (!IsPlatformAdmin(ctx, user) && target.UserId != user.Id) return Results.Json(new { error = "Not allowed." }, statusCode: 403);
                sessions.RemoveSession(sessionId);
                return Results.Ok(new { ok = true });
            }));

        // ── agents and instances ──────────────────────────────
        app.MapGet("/api/agents", async (HttpContext ctx, UserManager<CloudUser> users, DalsavikCloudDbContext db) =>
            await WithUserAsync(ctx, users, async (user, _) =>
            {
                var rows = await db.RuntimeInstances.AsNoTracking()
                    .Where(i => i.OwnerId == OwnerOf(user) && i.IsActive).OrderBy(i => i.LinkedAt).ToListAsync();
                return Results.Ok(rows.Select(i => new
                {
                    agentId = i.InstanceId, instanceId = i.InstanceId, displayName = i.DisplayName,
                    linkedAt = i.LinkedAt.ToString("O"), isActive = i.IsActive, source = "cloud",
                    packageId = i.CatalogPackageId, bindingMode = i.BindingMode
                }));
            }));

        app.MapDelete("/api/agents/{id}", async (HttpContext ctx, string id, UserManager<CloudUser> users, DalsavikCloudDbContext db,
            CloudSessionService sessions) =>
            await WithUserAsync(ctx, users, async (user, _) =>
            {
                var row = await db.RuntimeInstances.FirstOrDefaultAsync(i => i.InstanceId == id && i.OwnerId == OwnerOf(user) && i.IsActive);
                if (row is null) return Results.NotFound(new { error = "Agent not found." });
                // Revoked rows stay (EnsureBoundAsync refuses a revoked id) and free the plan slot.
                row.IsActive = false;
                await db.CloudAgentSessions.Where(s => s.BoundAgentId == id && !s.IsRevoked)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsRevoked, true));
                // The agent's cached sessions go too, so its access token no longer passes.
                foreach (var agent in sessions.GetAllSessions().Where(s => s.IsAgentSession && s.BoundAgentId == id))
                    sessions.RemoveSession(agent.Token);
                await db.SaveChangesAsync();
                return Results.Ok(new { ok = true });
            }));

        // A Runtime with Runtime:MonitoringTarget=cloud reports here with its paired agent session (or its
        // instance API key in X-Agent-Token); the binding service keeps the agent bound under the plan cap,
        // and the report replaces the instance's RuntimeSnapshot, which the stale purge reads.
        app.MapPost("/api/agents/heartbeat", async (HttpContext ctx, JsonElement body, UserManager<CloudUser> users,
            AgentInstanceBindingService binding, DalsavikCloudDbContext db) =>
        {
            var beat = body.Deserialize<RuntimeAgentHeartbeat>(HeartbeatJson.Options) ?? new();
            var keyed = await RuntimeInstanceTokenValidator.FindByTokenAsync(db.RuntimeInstances,
                ctx.Request.Headers["X-Agent-Token"].ToString());
            var (owner, agentId) = Session(ctx) is { IsAgentSession: true } s && s.BoundAgentId == beat.AgentId
                ? (await users.FindByIdAsync(s.UserId), s.BoundAgentId)
                : (keyed?.Owner, keyed?.InstanceId);
            if (owner is null || agentId is null)
                return Results.Json(new { error = "Agent session required. Pair the agent again at /pair." }, statusCode: 401);
            var bound = await binding.EnsureBoundAsync(owner, agentId, beat.DisplayName, beat.PackageId, beat.BindingMode);
            if (bound.Instance is null)
                return Results.Json(new { error = bound.Error, used = bound.Used, limit = bound.Limit }, statusCode: bound.StatusCode);
            var snap = await db.RuntimeSnapshots.FindAsync(agentId);
            if (snap is null) db.RuntimeSnapshots.Add(snap = new RuntimeSnapshot { InstanceId = agentId });
            (snap.Status, snap.WorkflowName, snap.WorkflowId, snap.WorkflowVersion) = (beat.Status.ToString(), beat.WorkflowName, beat.WorkflowId, beat.WorkflowVersion);
            (snap.ActiveJobId, snap.ActiveJobStartedAt, snap.DashboardUrl) = (beat.ActiveJobId, beat.ActiveJobStartedAt, beat.DashboardUrl);
            (snap.DeviceHealthyCount, snap.DeviceAttentionCount, snap.DeviceTotalCount) =
                (beat.DeviceHealth?.Healthy ?? 0, beat.DeviceHealth?.Attention ?? 0, beat.DeviceHealth?.Total ?? 0);
            snap.LastHeartbeatAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.Ok(new
            {
                acknowledged = true, serverTime = DateTime.UtcNow,
                licenseValid = owner.IsLicenseValid, licenseExpiresAt = owner.LicenseExpiresAt, licenseTier = owner.LicenseTier
            });
        });

        // Provisions a runtime instance for the user (plan cap enforced by the binding service) and
        // issues its API key; only the key's hash is stored.
        app.MapPost("/api/instances", async (HttpContext ctx, JsonElement body, UserManager<CloudUser> users,
            AgentInstanceBindingService binding, DalsavikCloudDbContext db) =>
            await WithUserAsync(ctx, users, async (user, _) =>
            {
                var instanceId = Str(body, "instanceId") ?? "inst-" + Guid.NewGuid().ToString("N")[..16];
                var bound = await binding.EnsureBoundAsync(user, instanceId, Str(body, "displayName"));
                if (bound.Instance is null)
                    return Results.Json(new { error = bound.Error, used = bound.Used, limit = bound.Limit }, statusCode: bound.StatusCode);
                var inst = await db.RuntimeInstances.FirstAsync(i => i.InstanceId == bound.Instance.InstanceId);
                var hasKey = !inst.ApiKeyHash.StartsWith(ApiKeyHasher.SessionAuthPrefix, StringComparison.Ordinal);
                string? apiKey = null;
                if (!hasKey || Bool(body, "rotateApiKey"))
                {
                    apiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                    inst.ApiKeyHash = ApiKeyHasher.HashApiKey(apiKey);
                    await db.SaveChangesAsync();
                }
                return Results.Ok(new
                {
                    instanceId = inst.InstanceId, apiKey, displayName = inst.DisplayName,
                    controlPlaneUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}"
                });
            }));

        app.MapPut("/api/instances/exported-workflow/{id}", async (HttpContext ctx, string id, JsonElement body,
            UserManager<CloudUser> users, DalsavikCloudDbContext db) =>
            await WithUserAsync(ctx, users, async (user, _) =>
            {
                var graph = Str(body, "graphJson");
                if (string.IsNullOrWhiteSpace(graph)) return Results.Json(new { error = "GraphJson is required." }, statusCode: 400);
                var inst = await db.RuntimeInstances.FirstOrDefaultAsync(i => i.InstanceId == id && i.OwnerId == OwnerOf(user) && i.IsActive);
                if (inst is null) return Results.NotFound(new { error = "Instance not found." });
                inst.ExportedGraphJson = graph;
                await db.SaveChangesAsync();
                return Results.Ok(new { ok = true, instanceId = id });
            }));

        // ── share links (the agent's API key in X-Agent-Token) ─
        app.MapPost("/api/share-links", async (HttpContext ctx, JsonElement body, DalsavikCloudDbContext db) =>
        {
            var inst = await RuntimeInstanceTokenValidator.FindByTokenAsync(db.RuntimeInstances,
                ctx.Request.Headers["X-Agent-Token"].ToString());
            if (inst is null) return Results.Json(new { error = "Invalid agent token." }, statusCode: 401);
            var link = new CloudShareLink
            {
                Token = Str(body, "token") ?? "", InstanceId = inst.InstanceId,
                WorkflowId = Prop(body, "workflowId") is { ValueKind: JsonValueKind.Number } w ? w.GetInt32() : 0,
                WorkflowName = Str(body, "workflowName") ?? "", Scope = Str(body, "scope") ?? "view",
                Label = Str(body, "label"),
                ExpiresAt = Prop(body, "expiresAt") is { ValueKind: JsonValueKind.String } e && e.TryGetDateTime(out var exp) ? exp.ToUniversalTime() : DateTime.UtcNow.AddDays(7),
                MaxAccesses = Prop(body, "maxAccesses") is { ValueKind: JsonValueKind.Number } m ? m.GetInt32() : null
            };
            if (string.IsNullOrWhiteSpace(link.Token)) return Results.Json(new { error = "Token is required." }, statusCode: 400);
            db.CloudShareLinks.Add(link);
            await db.SaveChangesAsync();
            return Results.Ok(new { url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/share/{Uri.EscapeDataString(link.Token)}" });
        });

        app.MapDelete("/api/share-links/{token}", async (HttpContext ctx, string token, DalsavikCloudDbContext db) =>
        {
            var inst = await RuntimeInstanceTokenValidator.FindByTokenAsync(db.RuntimeInstances,
                ctx.Request.Headers["X-Agent-Token"].ToString());
            if (inst is null) return Results.Json(new { error = "Invalid agent token." }, statusCode: 401);
            var link = await db.CloudShareLinks.FirstOrDefaultAsync(l => l.Token == token && l.InstanceId == inst.InstanceId);
            if (link is null) return Results.NotFound(new { error = "Share link not found." });
            link.IsRevoked = true;
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        });

        // ── reachability ──────────────────────────────────────
        app.MapGet("/api/version/latest", () => Results.Ok(new
        {
            version = typeof(CloudSessionService).Assembly.GetName().Version?.ToString() ?? "0.0.0"
        }));
        app.MapGet("/api/cloud/status", async (DalsavikCloudDbContext db) =>
            await db.Database.CanConnectAsync()
                ? Results.Ok(new { status = "ok", database = "ok" })
                : Results.Json(new { status = "degraded", database = "unreachable" }, statusCode: 503));
    }

    // ── helpers ───────────────────────────────────────────────
    private static CloudSession? Session(HttpContext ctx) => ctx.Items[typeof(CloudSession)] as CloudSession;

    /// <summary>The owning account: a sub-user's agents count against the owner.</summary>
    private static string OwnerOf(CloudUser user) => string.IsNullOrWhiteSpace(user.OwnerUserId) ? user.Id : user.OwnerUserId;

    private static Task<IResult> WithUser(HttpContext ctx, UserManager<CloudUser> users, Func<CloudUser, CloudSession, IResult> f) =>
        WithUserAsync(ctx, users, (u, s) => Task.FromResult(f(u, s)));

    /// <summary>Resolves the bearer session's user; the licence gate applies unless the route is for fixing the licence.</summary>
    internal static async Task<IResult> WithUserAsync(HttpContext ctx, UserManager<CloudUser> users,
        Func<CloudUser, CloudSession, Task<IResult>> f, bool requireLicence = true)
    {
        if (Session(ctx) is not { } session)
            return Results.Json(new { error = "Not authenticated." }, statusCode: 401);
        var user = await users.FindByIdAsync(session.UserId);
        if (user is null)
            return Results.Json(new { error = "Not authenticated." }, statusCode: 401);
        if (requireLicence && !LicenseGate.CanUseApplication(user))
            return Results.Json(new { error = LicenseGate.GetBlockReason(user) }, statusCode: 403);
        return await f(user, session);
    }

    private static Task<IResult> WithAdminAsync(HttpContext ctx, UserManager<CloudUser> users, Func<CloudUser, Task<IResult>> f) =>
        WithAdminAsync(ctx, users, platform: false, f);

    /// <summary>
    /// An account owner administers its own team; licence decisions need the platform admin
    /// (the AdminSeed:Email account), since every self-registered owner is an account admin too.
    /// </summary>
    private static Task<IResult> WithAdminAsync(HttpContext ctx, UserManager<CloudUser> users, bool platform, Func<CloudUser, Task<IResult>> f) =>
        WithUserAsync(ctx, users, (user, _) => user.IsAdmin && (!platform || IsPlatformAdmin(ctx, user))
            ? f(user)
            : Task.FromResult(Results.Json(new { error = platform ? "Platform administrator required." : "Administrator role required." }, statusCode: 403)));

    private static bool IsPlatformAdmin(HttpContext ctx, CloudUser user)
    {
        var seed = ctx.RequestServices.GetRequiredService<IConfiguration>()["AdminSeed:Email"]?.Trim();
        return user.IsAdmin && string.IsNullOrWhiteSpace(user.OwnerUserId) && string.Equals(user.Email,
            string.IsNullOrWhiteSpace(seed) ? "admin@platform.example" : seed, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<CloudUser?> FindInTenantAsync(HttpContext ctx, UserManager<CloudUser> users, CloudUser admin, string id)
    {
        var user = await users.FindByIdAsync(id);
        return user is not null && (IsPlatformAdmin(ctx, admin) || user.Id == admin.Id || user.OwnerUserId == admin.Id) ? user : null;
    }

    /// <summary>Binds the agent to the user (plan cap) and issues its own session.</summary>
    private static async Task<IResult> PairAgentAsync(CloudUser user, JsonElement body, AgentInstanceBindingService binding, CloudSessionService sessions)
    {
        var bound = await binding.EnsureBoundAsync(user, Str(body, "agentId") ?? "", Str(body, "displayName"),
            Str(body, "packageId"), Str(body, "bindingMode"));
        if (bound.Instance is null)
            return Results.Json(new { error = bound.Error, used = bound.Used, limit = bound.Limit }, statusCode: bound.StatusCode);
        var (session, refresh) = sessions.CreateAgentSessionWithRefresh(user.Id, user.DisplayName, user.IsAdmin, bound.Instance.InstanceId);
        return Results.Ok(AuthJson(user, session, refresh));
    }

    private static object AuthJson(CloudUser user, CloudSession session, string? refreshToken) => new
    {
        token = session.Token,
        refreshToken,
        userId = user.Id,
        email = user.Email,
        displayName = session.DisplayName,
        role = session.Role,
        expiresAt = session.ExpiresAt.ToString("O"),
        mustChangePassword = false,
        ownerUserId = user.OwnerUserId,
        agentId = session.BoundAgentId,
        licenseTier = user.LicenseTier,
        licenseExpiresAt = user.LicenseExpiresAt.ToString("O"),
        licenseApprovalStatus = user.LicenseApprovalStatus,
        licensePendingReason = user.LicensePendingReason,
        licenseRequestedTier = user.LicenseRequestedTier
    };

    private static object UserJson(CloudUser u) => new
    {
        userId = u.Id,
        email = u.Email,
        displayName = u.DisplayName,
        ownerUserId = u.OwnerUserId,
        role = u.IsAdmin ? "Admin" : "Operator",
        isActive = u.LockoutEnd is null || u.LockoutEnd < DateTimeOffset.UtcNow,
        mustChangePassword = false,
        licenseTier = u.LicenseTier,
        licenseApprovalStatus = u.LicenseApprovalStatus,
        licensePendingReason = u.LicensePendingReason,
        licenseRequestedTier = u.LicenseRequestedTier,
        licenseExpiresAt = u.LicenseExpiresAt.ToString("O"),
        createdAt = u.CreatedAt.ToString("O"),
        lastLoginAt = u.LastLoginAt?.ToString("O")
    };

    private static IResult Outcome((bool ok, string? error) r) =>
        r.ok ? Results.Ok(new { ok = true }) : Results.Json(new { error = r.error }, statusCode: 400);

    private static IResult IdentityError(IdentityResult r) =>
        Results.Json(new { error = string.Join(" ", r.Errors.Select(e => e.Description)) }, statusCode: 400);

    private static string? Str(JsonElement body, string name) =>
        Prop(body, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    private static bool Bool(JsonElement body, string name) => Prop(body, name)?.ValueKind == JsonValueKind.True;

    /// <summary>A body property, named without regard to case as an ASP.NET Core host binds it (the Api forwards PascalCase).</summary>
    private static JsonElement? Prop(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object
        ? body.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault()
        : null;
}
