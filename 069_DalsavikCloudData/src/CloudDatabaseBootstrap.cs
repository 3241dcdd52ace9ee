/*
 * Brings the MySQL schema in line with the EF model at startup. ApplyAsync logs the applied and
 * pending migrations, runs EF Migrate only when some are pending, and treats a Migrate failure as
 * a warning. It then always runs ApplySchemaPatchesAsync, which executes a fixed, ordered list of
 * raw DDL statements and uses IsAlreadyApplied to tell an existing column, index or table apart
 * from a real error. After the DDL it runs two data repairs and a seed. A DDL error that
 * IsAlreadyApplied does not recognise is rethrown and ends the bootstrap, while errors in the
 * repairs and the seed are only logged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Cloud.Data;

public static class CloudDatabaseBootstrap
{
    /// <summary>
    /// Applies pending EF Core migrations, then runs idempotent DDL patches for schema drift
    /// (columns added via ad-hoc SQL, new tables created before a migration is scheduled, etc.),
    /// so MySQL matches the EF model without manual scripts.
    /// </summary>
    public static async Task ApplyAsync(DalsavikCloudDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // Both lists are materialised up front so their counts and ids can be logged; the applied
        // list is still logged when it is empty, as "none".
        var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
        var applied = (await db.Database.GetAppliedMigrationsAsync(ct)).ToList();
        logger.LogInformation("[CloudDb] Applied migrations: {Count} ({Ids})",
            applied.Count,
            applied.Count > 0 ? string.Join(", ", applied) : "none");

        // When nothing is pending, Migrate is never called and startup goes straight to the
        // patches.
        if (pending.Count > 0)
        {
            logger.LogInformation("[CloudDb] Pending migrations: {Ids}", string.Join(", ", pending));
            try
            {
                await db.Database.MigrateAsync(ct);
                logger.LogInformation("[CloudDb] EF Migrate completed.");
            }
            catch (Exception ex)
            {
                // If the DB already had these objects out-of-band, __EFMigrationsHistory may be missing rows.
                // The patch list below is idempotent so the app can still start.
                logger.LogWarning(ex, "[CloudDb] EF Migrate failed; continuing with idempotent schema patches.");
            }
        }
        else
        {
            logger.LogInformation("[CloudDb] No pending EF migrations.");
        }

        // This runs whether Migrate succeeded, failed or was skipped, so the patches are what
        // bring a database with an incomplete migration history to the expected shape.
        await ApplySchemaPatchesAsync(db, logger, ct);

        logger.LogInformation("[CloudDb] Schema bootstrap finished.");
    }

    /// <summary>
    /// Order in the list matters: OwnerUserId is added before its index, and LicenseTierDefaults is
    /// created before the seed below fills it. CloudAgentSessions is created before its
    /// RefreshToken and ExpiresAt columns are added. On a fresh database the CREATE TABLE already
    /// contains those two columns, so the following ALTERs fail with a duplicate-column error that
    /// IsAlreadyApplied absorbs. On an older table the ALTERs add the missing columns, and
    /// ExpiresAt gets a far-future default so existing rows do not expire.
    /// </summary>
    private static async Task ApplySchemaPatchesAsync(DalsavikCloudDbContext db, ILogger logger, CancellationToken ct)
    {
        // Each statement is safe to re-run. Failures are logged and swallowed for "duplicate column"/"duplicate key".
        var patches = new[]
        {
            (
                "LicenseApprovalStatus",
                @"ALTER TABLE AspNetUsers
ADD COLUMN LicenseApprovalStatus varchar(20) NOT NULL DEFAULT 'Approved'"),

            (
                "LicensePendingReason",
                @"ALTER TABLE AspNetUsers
ADD COLUMN LicensePendingReason varchar(20) NULL"),

            (
                "LicenseRequestedTier",
                @"ALTER TABLE AspNetUsers
ADD COLUMN LicenseRequestedTier varchar(50) NULL"),

            (
                "LicenseTierDefaults_table",
                @"CREATE TABLE IF NOT EXISTS LicenseTierDefaults (
    TierId varchar(50) NOT NULL,
    DefaultMaxAgents int NULL,
    DefaultTermYears int NOT NULL,
    Label varchar(100) NOT NULL,
    PRIMARY KEY (TierId)
)"),

            (
                "RuntimeInstances_PreviousApiKeyHash",
                @"ALTER TABLE RuntimeInstances
ADD COLUMN PreviousApiKeyHash varchar(128) NULL"),

            (
                "RuntimeInstances_PreviousApiKeyExpiresAt",
                @"ALTER TABLE RuntimeInstances
ADD COLUMN PreviousApiKeyExpiresAt datetime(6) NULL"),

            (
                "RuntimeInstances_ExportedGraphJson",
                @"ALTER TABLE RuntimeInstances
ADD COLUMN ExportedGraphJson LONGTEXT NULL"),

            (
                "RuntimeInstances_CatalogPackageId",
                @"ALTER TABLE RuntimeInstances
ADD COLUMN CatalogPackageId varchar(64) NULL"),

            (
                "RuntimeSnapshots_DeviceHealthyCount",
                @"ALTER TABLE RuntimeSnapshots
ADD COLUMN DeviceHealthyCount int NOT NULL DEFAULT 0"),

            (
                "RuntimeSnapshots_DeviceAttentionCount",
                @"ALTER TABLE RuntimeSnapshots
ADD COLUMN DeviceAttentionCount int NOT NULL DEFAULT 0"),

            (
                "RuntimeSnapshots_DeviceTotalCount",
                @"ALTER TABLE RuntimeSnapshots
ADD COLUMN DeviceTotalCount int NOT NULL DEFAULT 0"),

            (
                "RuntimeInstances_BindingMode",
                @"ALTER TABLE RuntimeInstances
ADD COLUMN BindingMode varchar(32) NULL"),

            (
                "AspNetUsers_OwnerUserId",
                @"ALTER TABLE AspNetUsers
ADD COLUMN OwnerUserId varchar(450) NULL"),

            (
                "AspNetUsers_OwnerUserId_index",
                @"CREATE INDEX IX_AspNetUsers_OwnerUserId ON AspNetUsers (OwnerUserId(191))"),

            (
                "CloudWorkflows_ExportIngressConfigJson",
                @"ALTER TABLE CloudWorkflows
ADD COLUMN ExportIngressConfigJson LONGTEXT NULL"),

            (
                "CloudJobs_OwnerWorkflowIdempotency_unique",
                @"CREATE UNIQUE INDEX IX_CloudJobs_OwnerWorkflowIdempotency
ON CloudJobs (OwnerId(191), WorkflowId, IdempotencyKey)"),

            (
                "CloudAgentSessions_table",
                @"CREATE TABLE IF NOT EXISTS CloudAgentSessions (
    SessionId varchar(128) NOT NULL,
    UserId varchar(450) NOT NULL,
    DisplayName varchar(200) NOT NULL,
    Role varchar(32) NOT NULL,
    BoundAgentId varchar(200) NOT NULL,
    CreatedAt datetime(6) NOT NULL,
    LastAccessAt datetime(6) NOT NULL,
    ExpiresAt datetime(6) NOT NULL,
    RefreshToken varchar(128) NOT NULL,
    IsRevoked tinyint(1) NOT NULL DEFAULT 0,
    PRIMARY KEY (SessionId),
    UNIQUE INDEX IX_CloudAgentSessions_RefreshToken (RefreshToken),
    INDEX IX_CloudAgentSessions_UserId (UserId(191)),
    INDEX IX_CloudAgentSessions_UserId_BoundAgentId (UserId(191), BoundAgentId),
    INDEX IX_CloudAgentSessions_IsRevoked (IsRevoked)
)"),

            (
                "CloudAgentSessions_RefreshToken",
                @"ALTER TABLE CloudAgentSessions
ADD COLUMN RefreshToken varchar(128) NOT NULL DEFAULT ''"),

            (
                "CloudAgentSessions_ExpiresAt",
                @"ALTER TABLE CloudAgentSessions
ADD COLUMN ExpiresAt datetime(6) NOT NULL DEFAULT '9999-12-31 23:59:59'"),

            (
                "CloudMetricSamples_table",
                @"CREATE TABLE IF NOT EXISTS CloudMetricSamples (
    Id bigint NOT NULL AUTO_INCREMENT,
    OwnerId varchar(450) NOT NULL,
    AgentId varchar(200) NULL,
    WorkflowId varchar(100) NULL,
    RunId varchar(100) NULL,
    Name varchar(200) NOT NULL,
    Value double NOT NULL,
    Unit varchar(64) NULL,
    TagsJson longtext NOT NULL,
    TimestampUtc datetime(6) NOT NULL,
    ReceivedAtUtc datetime(6) NOT NULL,
    PRIMARY KEY (Id),
    INDEX IX_CloudMetricSamples_Owner_Name_Ts (OwnerId(191), Name(191), TimestampUtc),
    INDEX IX_CloudMetricSamples_Owner_Agent_Name_Ts (OwnerId(191), AgentId(100), Name(100), TimestampUtc)
)"),

            (
                "CloudMetricDatasets_table",
                @"CREATE TABLE IF NOT EXISTS CloudMetricDatasets (
    OwnerId varchar(191) NOT NULL,
    Name varchar(191) NOT NULL,
    RowsJson longtext NOT NULL,
    UpdatedAtUtc datetime(6) NOT NULL,
    PRIMARY KEY (OwnerId, Name)
)"),

            (
                "CloudMetricDashboards_table",
                @"CREATE TABLE IF NOT EXISTS CloudMetricDashboards (
    Id varchar(64) NOT NULL,
    OwnerId varchar(450) NOT NULL,
    Name varchar(200) NOT NULL,
    DefinitionJson longtext NOT NULL,
    UpdatedAtUtc datetime(6) NOT NULL,
    PRIMARY KEY (Id),
    INDEX IX_CloudMetricDashboards_OwnerId (OwnerId(191))
)"),
            (
                "MemoryVault_workspaces_table",
                @"CREATE TABLE IF NOT EXISTS MemoryVault_workspaces (
    id VARCHAR(64) NOT NULL PRIMARY KEY,
    user_id VARCHAR(450) NOT NULL,
    name VARCHAR(500) NOT NULL,
    created_at VARCHAR(64) NOT NULL,
    updated_at VARCHAR(64) NOT NULL,
    INDEX idx_mv_workspaces_user (user_id(191))
)"),
            (
                "MemoryVault_memory_items_table",
                @"CREATE TABLE IF NOT EXISTS MemoryVault_memory_items (
    id VARCHAR(64) NOT NULL PRIMARY KEY,
    user_id VARCHAR(450) NOT NULL,
    workspace_id VARCHAR(64) NOT NULL,
    type VARCHAR(64) NOT NULL,
    category VARCHAR(128) NOT NULL,
    title VARCHAR(1000) NOT NULL,
    file_path VARCHAR(2000) NULL,
    extracted_text LONGTEXT NULL,
    embedding_vector LONGBLOB NULL,
    metadata LONGTEXT NULL,
    created_at VARCHAR(64) NOT NULL,
    updated_at VARCHAR(64) NOT NULL,
    file_hash VARCHAR(128) NULL,
    search_blob LONGTEXT NULL,
    INDEX idx_mv_items_user_ws (user_id(191), workspace_id),
    INDEX idx_mv_items_category (user_id(191), workspace_id, category)
)"),
            (
                "MemoryVault_memory_chunks_table",
                @"CREATE TABLE IF NOT EXISTS MemoryVault_memory_chunks (
    id VARCHAR(64) NOT NULL PRIMARY KEY,
    user_id VARCHAR(450) NOT NULL,
    workspace_id VARCHAR(64) NOT NULL,
    item_id VARCHAR(64) NOT NULL,
    chunk_index INT NOT NULL,
    page INT NULL,
    text LONGTEXT NOT NULL,
    embedding_vector LONGBLOB NULL,
    text_search LONGTEXT NULL,
    INDEX idx_mv_chunks_scope (user_id(191), workspace_id),
    INDEX idx_mv_chunks_item (item_id)
)"),
            (
                "MemoryVault_relations_table",
                @"CREATE TABLE IF NOT EXISTS MemoryVault_relations (
    id VARCHAR(64) NOT NULL PRIMARY KEY,
    user_id VARCHAR(450) NOT NULL,
    workspace_id VARCHAR(64) NOT NULL,
    from_item_id VARCHAR(64) NOT NULL,
    relation_type VARCHAR(128) NOT NULL,
    to_item_id VARCHAR(64) NULL,
    to_entity VARCHAR(500) NULL,
    created_at VARCHAR(64) NOT NULL,
    INDEX idx_mv_rel_user_ws (user_id(191), workspace_id),
    INDEX idx_mv_rel_from (user_id(191), workspace_id, from_item_id),
    INDEX idx_mv_rel_entity (user_id(191), workspace_id, to_entity(191))
)"),
        };

        // Statements run one at a time in list order, each in its own try, so an "already there"
        // error on one does not skip the rest. The CREATE INDEX entries have no IF NOT EXISTS
        // guard and rely on that error path on every start after the first.
        foreach (var (name, sql) in patches)
        {
            try
            {
                await db.Database.ExecuteSqlRawAsync(sql, ct);
                // This is logged whenever the statement returns without error, which for the
                // CREATE TABLE IF NOT EXISTS entries includes the case where the table already
                // existed.
                logger.LogInformation("[CloudDb] Schema patch applied: {Name}", name);
            }
            catch (Exception ex) when (IsAlreadyApplied(ex))
            {
                // This is the expected path on every run after the first for the ADD COLUMN and
                // CREATE INDEX entries; it logs at Debug so normal restarts stay quiet.
                logger.LogDebug("[CloudDb] Schema patch already present: {Name}", name);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[CloudDb] Schema patch failed: {Name}", name);
                // Any other failure stops the loop, so the later patches, the repairs and the seed
                // do not run, and the exception propagates out of ApplyAsync.
                throw;
            }
        }

        // Account owners never carry a team OwnerUserId; older startup patches could store their own Id.
        try
        {
            // This runs after the OwnerUserId column patch. Clearing OwnerUserId on admin rows
            // makes them satisfy CloudAccountRules.IsAccountOwner and fail IsTeamMember, so
            // ResolveAccountOwnerId returns their own Id. Re-running changes nothing, though the
            // Information line is logged even when no rows changed.
            await db.Database.ExecuteSqlRawAsync(
                @"UPDATE AspNetUsers SET OwnerUserId = NULL WHERE IsAdmin = 1 AND OwnerUserId IS NOT NULL",
                ct);
            logger.LogInformation("[CloudDb] Repaired account owners with stale OwnerUserId.");
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "[CloudDb] Account-owner OwnerUserId repair skipped or failed.");
        }

        // Replace the shared 'session-auth' sentinel with a per-instance value derived from InstanceId.
        try
        {
            // Only rows whose ApiKeyHash is exactly 'session-auth' match, so rows already
            // rewritten to the prefixed form are left alone on later runs. The new value is the
            // 13-character prefix 'session-auth:' plus 64 lowercase hex digits of SHA-256 over
            // InstanceId, 77 characters in all, so each instance gets its own value.
            var migrated = await db.Database.ExecuteSqlRawAsync(
                @"UPDATE RuntimeInstances
SET ApiKeyHash = CONCAT('session-auth:', LOWER(SHA2(InstanceId, 256)))
WHERE ApiKeyHash = 'session-auth'",
                ct);
            // ExecuteSqlRawAsync returns the number of affected rows, so nothing is logged once no
            // row still holds the shared value.
            if (migrated > 0)
                logger.LogInformation("[CloudDb] Migrated {Count} RuntimeInstance(s) off shared session-auth ApiKeyHash.", migrated);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[CloudDb] session-auth ApiKeyHash migration skipped or failed.");
        }

        try
        {
            // INSERT IGNORE skips any tier whose TierId primary key already exists, so only
            // missing tiers are added and edited rows are never overwritten. The repairs and this
            // seed each have their own try, so a failure in one is logged and the next still runs.
            await db.Database.ExecuteSqlRawAsync(
                @"INSERT IGNORE INTO LicenseTierDefaults (TierId, DefaultMaxAgents, DefaultTermYears, Label) VALUES
('Free', 3, 1, 'Free'),
('Pro', 25, 1, 'Professional'),
('Enterprise', NULL, 1, 'Enterprise')",
                ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[CloudDb] License tier seed skipped or failed.");
        }
    }

    /// <summary>
    /// Decides whether a DDL failure only means the change is already in place. It walks the
    /// exception and every InnerException, so a match on a wrapped inner error counts too. Each
    /// message is tested for the English texts or for the server error numbers as plain substrings.
    /// </summary>
    private static bool IsAlreadyApplied(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            var msg = e.Message;
            if (msg.Contains("Duplicate column", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Duplicate key name", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("already exists", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("1060", StringComparison.Ordinal) // Duplicate column
                || msg.Contains("1050", StringComparison.Ordinal) // Table already exists
                || msg.Contains("1061", StringComparison.Ordinal)) // Duplicate key name
            {
                return true;
            }
        }

        // Nothing in the chain matched, so the caller logs the error and rethrows it.
        return false;
    }
}
