/*
 * Schema migration that adds a required license approval status column to the users table and
 * drops it on rollback; EF Core orders migrations by id, so this one runs first of the three.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dalsavik.Cloud.Data.Migrations;

/// <summary>
/// Adds the LicenseApprovalStatus column to AspNetUsers. Existing tenants
/// default to "Approved" (grandfathered).
/// </summary>
[DbContext(typeof(DalsavikCloudDbContext))]
[Migration("20260608120000_AddLicenseApprovalStatus")]
public class AddLicenseApprovalStatus : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is non-nullable, the default writes "Approved" into every existing
        // user row.
        migrationBuilder.AddColumn<string>(
            name: "LicenseApprovalStatus",
            table: "AspNetUsers",
            type: "varchar(20)",
            maxLength: 20,
            nullable: false,
            defaultValue: "Approved");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards every stored approval status.
        migrationBuilder.DropColumn(
            name: "LicenseApprovalStatus",
            table: "AspNetUsers");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
