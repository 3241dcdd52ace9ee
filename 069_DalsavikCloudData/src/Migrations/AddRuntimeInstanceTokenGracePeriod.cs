/*
 * Schema migration that adds two nullable columns to the runtime instances table: a second API key
 * hash and the time that hash expires. Existing instances get null in both, and rollback drops
 * both columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dalsavik.Cloud.Data.Migrations;

[DbContext(typeof(DalsavikCloudDbContext))]
[Migration("20260608160000_AddRuntimeInstanceTokenGracePeriod")]
public class AddRuntimeInstanceTokenGracePeriod : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "PreviousApiKeyHash",
            table: "RuntimeInstances",
            type: "varchar(128)",
            maxLength: 128,
            nullable: true);

        // The column type datetime(6) stores fractional seconds to six digits.
        migrationBuilder.AddColumn<DateTime>(
            name: "PreviousApiKeyExpiresAt",
            table: "RuntimeInstances",
            type: "datetime(6)",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Both columns are dropped, so any stored previous hashes and expiry times are lost.
        migrationBuilder.DropColumn(
            name: "PreviousApiKeyHash",
            table: "RuntimeInstances");
        migrationBuilder.DropColumn(
            name: "PreviousApiKeyExpiresAt",
            table: "RuntimeInstances");
    }
}
