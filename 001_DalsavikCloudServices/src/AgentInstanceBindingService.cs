/*
 * Binds an agent id to an authenticated CloudUser by refreshing, transferring or inserting a
 * RuntimeInstance row. The result is a BindResult holding either the instance or an error message
 * with an HTTP-style status. EnsureBoundAsync checks the id and the owner's license, then looks
 * the row up by InstanceId alone. Transfer and insert both purge and count the owner's active rows
 * against EffectiveMaxInstances before saving. The private helpers normalise catalog fields,
 * rewrite the legacy bare session-auth hash and decide what counts as a catalog claim.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Central helper for bootstrap / heartbeat: ensures the paired agent id is bound to the token owner
/// so the Agents tab and per-user instance limits stay in sync.
/// </summary>
public sealed class AgentInstanceBindingService
{
    private readonly DalsavikCloudDbContext _db;
    private readonly ILogger<AgentInstanceBindingService> _log;

    public AgentInstanceBindingService(
        DalsavikCloudDbContext db,
        ILogger<AgentInstanceBindingService> log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>
    /// Instance is set only on 200 results, and Error only on the 400, 403 and 409 results; Used
    /// and Limit appear on limit failures and on transfer or insert successes, where Used already
    /// includes the newly bound agent.
    /// </summary>
    public sealed record BindResult(
        RuntimeInstance? Instance,
        string? Error,
        int StatusCode,
        int? Used = null,
        int? Limit = null,
        string? LicenseTier = null);

    /// <summary>
    /// Creates a placeholder <see cref="RuntimeInstance"/> for the authenticated user if missing,
    /// or updates metadata on an existing row they already own.
    /// </summary>
    public async Task<BindResult> EnsureBoundAsync(
        CloudUser owner,
        string agentId,
        string? displayName = null,
        string? catalogPackageId = null,
        string? bindingMode = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return new BindResult(null, "AgentId is required.", 400);
        }

        agentId = agentId.Trim();

        // The license check runs before any database access, so a blocked owner gets 403 even for
        // an agent they already hold; the fallback text covers a null block reason.
        if (!LicenseGate.CanUseApplication(owner))
        {
            var reason = LicenseGate.GetBlockReason(owner) ?? "License does not allow application use.";
            return new BindResult(null, reason, 403, LicenseTier: owner.LicenseTier);
        }

        var existing = await _db.RuntimeInstances
            .Include(i => i.Owner)
            .FirstOrDefaultAsync(i => i.InstanceId == agentId, ct);

        if (existing is not null)
        {
            // An inactive row held by this same owner is not reactivated; the call returns 403
            // instead.
            if (!existing.IsActive && existing.OwnerId == owner.Id)
            {
                return new BindResult(null, "This agent instance was revoked.", 403, LicenseTier: owner.LicenseTier);
            }

            if (existing.OwnerId == owner.Id)
            {
                MigrateLegacySessionAuthHash(existing);
                ApplyCatalogMetadata(existing, catalogPackageId, bindingMode);
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    existing.DisplayName = displayName.Trim();
                }

                await _db.SaveChangesAsync(ct);
                return new BindResult(existing, null, 200, LicenseTier: owner.LicenseTier);
            }

            // An active row owned by another account yields 409 unless both the request and the
            // stored row look like catalog claims; an inactive row held elsewhere always falls
            // through to the transfer.
            if (existing.IsActive
                && !(IsCatalogClaim(bindingMode, catalogPackageId)
                    && IsCatalogClaim(existing.BindingMode, existing.CatalogPackageId)))
            {
                return new BindResult(
                    null,
                    "This agent is already linked to another Dalsavik Cloud account. Revoke it there first, or install a catalog claimable package.",
                    409,
                    LicenseTier: owner.LicenseTier);
            }

            // Stale claim or catalog hand-off: transfer to authenticated user (subject to plan limits).
            await RuntimeInstanceMaintenance.PurgeStaleAsync(_db, owner.Id, log: _log, ct: ct);
            // The row still belongs to the old owner here, so it is not in this count and success
            // reports count + 1; with limit 3, 2 active agents give a transfer reported as 3/3,
            // while 3 give 403.
            var activeCountForNewOwner = await RuntimeInstanceMaintenance.CountActiveAsync(_db, owner.Id, ct);
            var limit = owner.EffectiveMaxInstances;
            if (activeCountForNewOwner >= limit)
            {
                return new BindResult(
                    null,
                    $"Agent limit reached for your {owner.LicenseTier} plan ({activeCountForNewOwner}/{limit}). " +
                    "Upgrade or remove an existing agent in the Agents tab, then pair again.",
                    403,
                    Used: activeCountForNewOwner,
                    Limit: limit,
                    LicenseTier: owner.LicenseTier);
            }

            _log.LogInformation(
                "[AgentBind] Transferring agent {InstanceId} from owner {OldOwner} to {NewOwner} (catalog={Catalog}).",
                existing.InstanceId,
                existing.OwnerId,
                owner.Id,
                IsCatalogClaim(bindingMode, catalogPackageId));

            // Foreign key and navigation are both set so the tracked entity stays consistent; the
            // row is reactivated and LinkedAt reset to the transfer time.
            existing.OwnerId = owner.Id;
            existing.Owner = owner;
            existing.IsActive = true;
            existing.LinkedAt = DateTime.UtcNow;
            MigrateLegacySessionAuthHash(existing);
            ApplyCatalogMetadata(existing, catalogPackageId, bindingMode);
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                existing.DisplayName = displayName.Trim();
            }

            await _db.SaveChangesAsync(ct);
            return new BindResult(existing, null, 200, activeCountForNewOwner + 1, limit, owner.LicenseTier);
        }

        await RuntimeInstanceMaintenance.PurgeStaleAsync(_db, owner.Id, log: _log, ct: ct);
        var activeCount = await RuntimeInstanceMaintenance.CountActiveAsync(_db, owner.Id, ct);
        var newLimit = owner.EffectiveMaxInstances;
        if (activeCount >= newLimit)
        {
            _log.LogWarning(
                "[AgentBind] Instance limit reached for user {UserId} ({Used}/{Limit}, tier={Tier}).",
                owner.Id,
                activeCount,
                newLimit,
                owner.LicenseTier);
            return new BindResult(
                null,
                $"Agent limit reached for your {owner.LicenseTier} plan ({activeCount}/{newLimit}). " +
                "Upgrade or remove an existing agent in the Agents tab, then pair again.",
                403,
                Used: activeCount,
                Limit: newLimit,
                LicenseTier: owner.LicenseTier);
        }

        // A new row has no API key, so ApiKeyHash is the session-auth prefix plus the SHA-256 hex
        // of the agent id; DisplayName falls back to the agent id.
        var instance = new RuntimeInstance
        {
            InstanceId = agentId,
            ApiKeyHash = ApiKeyHasher.SessionAuthPlaceholder(agentId),
            OwnerId = owner.Id,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? agentId : displayName.Trim(),
            LinkedAt = DateTime.UtcNow,
            IsActive = true,
            Owner = owner
        };

        ApplyCatalogMetadata(instance, catalogPackageId, bindingMode);

        _db.RuntimeInstances.Add(instance);
        await _db.SaveChangesAsync(ct);

        // The '-' and 'userOwned' defaults appear only in the log; the row keeps nulls.
        _log.LogInformation(
            "[AgentBind] Bound agent {InstanceId} to owner {OwnerId} (packageId={PackageId}, mode={Mode}).",
            instance.InstanceId,
            owner.Id,
            instance.CatalogPackageId ?? "-",
            instance.BindingMode ?? "userOwned");

        return new BindResult(instance, null, 200, activeCount + 1, newLimit, owner.LicenseTier);
    }

    /// <summary>
    /// Only non-blank values are applied, trimmed, so a later call without catalog fields keeps
    /// what an earlier call stored.
    /// </summary>
    private static void ApplyCatalogMetadata(RuntimeInstance instance, string? catalogPackageId, string? bindingMode)
    {
        if (!string.IsNullOrWhiteSpace(catalogPackageId))
        {
            instance.CatalogPackageId = catalogPackageId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(bindingMode))
        {
            instance.BindingMode = bindingMode.Trim();
        }
    }

    /// <summary>
    /// Only a hash equal to the prefix without its trailing colon, the bare text session-auth, is
    /// rewritten to the per-instance placeholder; every other hash is left unchanged.
    /// </summary>
    private static void MigrateLegacySessionAuthHash(RuntimeInstance instance)
    {
        if (string.Equals(instance.ApiKeyHash, ApiKeyHasher.SessionAuthPrefix[..^1], StringComparison.Ordinal))
        {
            instance.ApiKeyHash = ApiKeyHasher.SessionAuthPlaceholder(instance.InstanceId);
        }
    }

    /// <summary>
    /// A non-blank package id alone makes a catalog claim; otherwise the trimmed mode must equal
    /// catalogClaimable, catalog or claimable ignoring case, so ' Catalog ' counts and blank or
    /// userOwned does not.
    /// </summary>
    private static bool IsCatalogClaim(string? bindingMode, string? catalogPackageId)
    {
        if (!string.IsNullOrWhiteSpace(catalogPackageId))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(bindingMode))
        {
            return false;
        }

        return bindingMode.Trim().Equals("catalogClaimable", StringComparison.OrdinalIgnoreCase)
            || bindingMode.Trim().Equals("catalog", StringComparison.OrdinalIgnoreCase)
            || bindingMode.Trim().Equals("claimable", StringComparison.OrdinalIgnoreCase);
    }
}
