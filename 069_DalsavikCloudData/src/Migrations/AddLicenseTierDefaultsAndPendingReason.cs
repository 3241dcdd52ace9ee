/*
 * Schema migration that adds a nullable pending-reason column to the users table and creates a
 * table of per-tier limits keyed by tier id. Down removes both, so rolling back loses any stored
 * reasons and tier rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dalsavik.Cloud.Data.Migrations;

/// <summary>
/// Adds the LicenseTierDefaults table and the LicensePendingReason column on AspNetUsers.
///
/// LicenseTierDefaults holds default settings keyed by license tier.
///
/// LicensePendingReason records why an account is in LicenseApprovalStatus=Pending.
/// </summary>
[DbContext(typeof(DalsavikCloudDbContext))]
[Migration("20260608140000_AddLicenseTierDefaultsAndPendingReason")]
public class AddLicenseTierDefaultsAndPendingReason : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with a null default, so existing users get no reason on upgrade; values are
        // capped at 20 characters.
        migrationBuilder.AddColumn<string>(
            name: "LicensePendingReason",
            table: "AspNetUsers",
            type: "varchar(20)",
            maxLength: 20,
            nullable: true,
            defaultValue: null);

        // Each tier id can appear only once because it is the primary key. MaxServers may be null,
        // but MaxInstancesPerServer and UpdatedBy must be set on every row.
        migrationBuilder.CreateTable(
            name: "LicenseTierDefaults",
            columns: table => new
            {
                TierId                = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: false),
                MaxServers            = table.Column<int>(type: "int", nullable: true),
                MaxInstancesPerServer = table.Column<int>(type: "int", nullable: false),
                UpdatedBy             = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false),
            },
            constraints: table => table.PrimaryKey("PK_LicenseTierDefaults", x => x.TierId));
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down undoes Up in reverse order: it drops the table first, then the column.
        migrationBuilder.DropTable(name: "LicenseTierDefaults");
        migrationBuilder.DropColumn(name: "LicensePendingReason", table: "AspNetUsers");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
