/*
 * Defines the Entity Framework Core database context for the cloud service, built on ASP.NET Core
 * Identity with CloudUser as the user type. Each entity is exposed as a DbSet, and OnModelCreating
 * sets keys, indexes, relationships and column limits on top of the Identity schema. The
 * prefix-length indexes and longtext columns rely on a MySQL provider.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Dalsavik.Cloud.Data;

public class DalsavikCloudDbContext : IdentityDbContext<CloudUser>
{
    public DalsavikCloudDbContext(DbContextOptions<DalsavikCloudDbContext> options)
        : base(options) { }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access and keeps no field of its own.
    /// </summary>
    public DbSet<RuntimeInstance> RuntimeInstances => Set<RuntimeInstance>();
    public DbSet<RuntimeSnapshot> RuntimeSnapshots => Set<RuntimeSnapshot>();
    public DbSet<HeartbeatLog> HeartbeatLogs => Set<HeartbeatLog>();
    public DbSet<CommandQueue> CommandQueue => Set<CommandQueue>();
    public DbSet<CloudShareLink> CloudShareLinks => Set<CloudShareLink>();
    public DbSet<CloudWorkflow> CloudWorkflows => Set<CloudWorkflow>();
    public DbSet<CloudJob> CloudJobs => Set<CloudJob>();
    public DbSet<CloudWorkflowVariable> CloudWorkflowVariables => Set<CloudWorkflowVariable>();
    public DbSet<CloudDeadLetter> CloudDeadLetters => Set<CloudDeadLetter>();
    public DbSet<CloudWorkflowSchedule> CloudWorkflowSchedules => Set<CloudWorkflowSchedule>();
    public DbSet<CloudAuditEvent> CloudAuditEvents => Set<CloudAuditEvent>();
    public DbSet<LicenseTierDefault> LicenseTierDefaults => Set<LicenseTierDefault>();
    public DbSet<CloudAgentSession> CloudAgentSessions => Set<CloudAgentSession>();
    public DbSet<CloudMetricSample> CloudMetricSamples => Set<CloudMetricSample>();
    public DbSet<CloudMetricDataset> CloudMetricDatasets => Set<CloudMetricDataset>();
    public DbSet<CloudMetricDashboard> CloudMetricDashboards => Set<CloudMetricDashboard>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Must run before the entity blocks so the Identity tables and keys exist before they are
        // adjusted, such as the extra CloudUser index below.
        base.OnModelCreating(builder);

        builder.Entity<RuntimeInstance>(e =>
        {
            e.HasIndex(x => x.InstanceId).IsUnique();
            e.HasIndex(x => x.ApiKeyHash).IsUnique();
            e.HasOne(x => x.Owner).WithMany().HasForeignKey(x => x.OwnerId);
        });

        builder.Entity<RuntimeSnapshot>(e =>
        {
            // Keying on InstanceId allows at most one snapshot row per instance, so saving a
            // second new row for the same id fails.
            e.HasKey(x => x.InstanceId);
        });

        builder.Entity<HeartbeatLog>(e =>
        {
            e.HasIndex(x => x.InstanceId);
            e.HasIndex(x => x.ReceivedAt);
        });

        builder.Entity<CommandQueue>(e =>
        {
            e.HasIndex(x => x.InstanceId);
            // Composite index for lookups that filter on instance and pickup time together.
            e.HasIndex(x => new { x.InstanceId, x.PickedUpAt });
            e.HasIndex(x => x.CreatedAt);
        });

        builder.Entity<CloudShareLink>(e =>
        {
            e.HasIndex(x => x.Token).IsUnique();
            e.HasIndex(x => x.InstanceId);
        });

        builder.Entity<CloudWorkflow>(e =>
        {
            e.HasIndex(x => x.OwnerId);
            e.HasIndex(x => new { x.OwnerId, x.UpdatedAt });
            e.HasIndex(x => new { x.OwnerId, x.LifecycleState });
            e.HasOne(x => x.Owner).WithMany().HasForeignKey(x => x.OwnerId);
        });

        builder.Entity<CloudJob>(e =>
        {
            e.HasIndex(x => x.OwnerId);
            e.HasIndex(x => x.WorkflowId);
            e.HasIndex(x => x.IdempotencyKey);
            e.HasIndex(x => x.UpdatedAt);
            // A second job with the same owner, workflow and idempotency key is rejected by the
            // database at save time. The single-column indexes above remain for other lookups.
            e.HasIndex(x => new { x.OwnerId, x.WorkflowId, x.IdempotencyKey }).IsUnique()
             .HasDatabaseName("IX_CloudJobs_OwnerWorkflowIdempotency");
            e.HasOne(x => x.Owner).WithMany().HasForeignKey(x => x.OwnerId);
        });

        builder.Entity<CloudWorkflowVariable>(e =>
        {
            // The composite key makes each variable key unique within one workflow, so the same
            // key can appear under different workflows.
            e.HasKey(x => new { x.WorkflowId, x.Key });
            e.HasIndex(x => x.WorkflowId);
            e.Property(x => x.Key).HasMaxLength(500);
        });

        builder.Entity<CloudDeadLetter>(e =>
        {
            e.HasIndex(x => x.OwnerId);
            e.HasIndex(x => x.WorkflowId);
            e.HasIndex(x => x.CreatedAt);
        });

        builder.Entity<CloudWorkflowSchedule>(e =>
        {
            // Keying on WorkflowId limits each workflow to one schedule row. With cascade delete,
            // deleting the workflow also removes its schedule.
            e.HasKey(x => x.WorkflowId);
            e.HasOne(x => x.Workflow).WithMany().HasForeignKey(x => x.WorkflowId)
             .OnDelete(DeleteBehavior.Cascade);
        });

        builder.Entity<CloudAuditEvent>(e =>
        {
            e.HasIndex(x => x.UserId);
            e.HasIndex(x => x.Action);
            e.HasIndex(x => x.TimestampUtc);
        });

        builder.Entity<CloudUser>(e =>
        {
            e.HasIndex(x => x.OwnerUserId);
            // Self-reference with no navigation property. Restrict blocks deleting a user while
            // another user's OwnerUserId still points to it.
            e.HasOne<CloudUser>().WithMany()
             .HasForeignKey(x => x.OwnerUserId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        builder.Entity<LicenseTierDefault>(e =>
        {
            // The string TierId is the primary key, capped at 50 characters.
            e.HasKey(x => x.TierId);
            e.Property(x => x.TierId).HasMaxLength(50);
            e.Property(x => x.Label).HasMaxLength(100).IsRequired();
        });

        builder.Entity<CloudAgentSession>(e =>
        {
            e.HasIndex(x => x.UserId);
            e.HasIndex(x => new { x.UserId, x.BoundAgentId });
            e.HasIndex(x => x.IsRevoked);
            // Two sessions cannot share a refresh token.
            e.HasIndex(x => x.RefreshToken).IsUnique();
        });

        builder.Entity<CloudMetricSample>(e =>
        {
            // Prefix lengths apply in column order, so OwnerId and Name are indexed on their first
            // 191 characters. TimestampUtc has no prefix.
            e.HasIndex(x => new { x.OwnerId, x.Name, x.TimestampUtc })
             .HasPrefixLength(191, 191);
            // Here the prefixes are OwnerId 191, AgentId 100 and Name 100, which keeps the
            // four-column index narrower than the full 450 and 200 character columns.
            e.HasIndex(x => new { x.OwnerId, x.AgentId, x.Name, x.TimestampUtc })
             .HasPrefixLength(191, 100, 100);
            e.Property(x => x.Name).HasMaxLength(200).IsRequired();
            e.Property(x => x.OwnerId).HasMaxLength(450).IsRequired();
            e.Property(x => x.AgentId).HasMaxLength(200);
            e.Property(x => x.TagsJson).HasColumnType("longtext");
        });

        builder.Entity<CloudMetricDataset>(e =>
        {
            // One dataset per name per owner. Both key columns are capped at 191 characters.
            e.HasKey(x => new { x.OwnerId, x.Name });
            e.Property(x => x.Name).HasMaxLength(191).IsRequired();
            e.Property(x => x.OwnerId).HasMaxLength(191).IsRequired();
            e.Property(x => x.RowsJson).HasColumnType("longtext");
        });

        builder.Entity<CloudMetricDashboard>(e =>
        {
            e.HasIndex(x => x.OwnerId);
            // The dashboard Id is a string capped at 64 characters.
            e.Property(x => x.Id).HasMaxLength(64);
            e.Property(x => x.OwnerId).HasMaxLength(450).IsRequired();
            e.Property(x => x.Name).HasMaxLength(200).IsRequired();
            e.Property(x => x.DefinitionJson).HasColumnType("longtext");
        });
    }
}
