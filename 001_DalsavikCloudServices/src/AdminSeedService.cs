/*
 * Seeds a platform administrator account. EnsureAdminAsync takes the email from configuration or a
 * fixed default, resolves a password, and then either creates that account or promotes the
 * existing one, clearing its OwnerUserId. In Development, an existing account's password is
 * overwritten with the resolved value. Finally, if no user in the database is flagged as admin, a
 * further admin is created under the default address. Failures to create an account or reset a
 * password are logged rather than thrown.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Ensures a platform admin exists. Configure via AdminSeed:Email / AdminSeed:Password.
/// </summary>
public sealed class AdminSeedService
{
    private readonly UserManager<CloudUser> _users;
    private readonly DalsavikCloudDbContext _db;

    public AdminSeedService(UserManager<CloudUser> users, DalsavikCloudDbContext db)
    {
        _users = users;
        _db = db;
    }

    public async Task EnsureAdminAsync(IConfiguration config, IHostEnvironment env, ILogger logger)
    {
        var email = config["AdminSeed:Email"]?.Trim();
        // A missing, empty or whitespace-only setting falls back to the fixed default address.
        if (string.IsNullOrWhiteSpace(email))
            email = "admin@platform.example";

        // The password is resolved before the lookup, so it is computed, and logged if generated,
        // whether or not the account already exists.
        var password = ResolvePassword(config, email, logger);

        var existing = await _users.FindByEmailAsync(email);
        if (existing is null)
        {
            await CreateAdminAsync(email, password, logger);
            return;
        }

        // A non-admin account, or one with a non-blank OwnerUserId, is made admin with OwnerUserId
        // set to null; an account that is already admin with no owner is left untouched.
        if (!existing.IsAdmin || !string.IsNullOrWhiteSpace(existing.OwnerUserId))
        {
            existing.IsAdmin = true;
            existing.OwnerUserId = null;
            await _users.UpdateAsync(existing);
            logger.LogInformation("[Seed] Promoted existing user {Email} to platform admin (AdminSeed:Email).", email);
        }

        // Outside Development, an existing account keeps its stored password.
        if (env.IsDevelopment() && !string.IsNullOrWhiteSpace(password))
            await TrySyncPasswordAsync(existing, password, logger);

        // This queries stored users rather than the in-memory object, so it reflects whether the
        // update above was actually persisted.
        if (!await _db.Users.AnyAsync(u => u.IsAdmin))
            await CreateAdminAsync("admin@platform.example", password ?? GeneratePassword(), logger);
    }

    private async Task CreateAdminAsync(string email, string password, ILogger logger)
    {
        var admin = new CloudUser
        {
            UserName = email,
            Email = email,
            DisplayName = "Admin",
            IsAdmin = true,
            CreatedAt = DateTime.UtcNow,
            EmailConfirmed = true,
            LicenseApprovalStatus = "Approved"
        };

        // CreateAsync applies Identity's configured password rules; a rejected password leaves no
        // account created and only logs the errors.
        var result = await _users.CreateAsync(admin, password);
        if (result.Succeeded)
            logger.LogInformation("[Seed] Created admin user {Email}.", email);
        else
            logger.LogError("[Seed] Failed to create admin {Email}: {Errors}",
                email, string.Join(", ", result.Errors.Select(e => e.Description)));
    }

    private async Task TrySyncPasswordAsync(CloudUser user, string password, ILogger logger)
    {
        // A reset token lets the password be replaced without knowing the current one.
        var token = await _users.GeneratePasswordResetTokenAsync(user);
        var reset = await _users.ResetPasswordAsync(user, token, password);
        if (reset.Succeeded)
            logger.LogInformation("[Seed] Admin password synced from AdminSeed (Development) for {Email}.", user.Email);
        else
            logger.LogWarning("[Seed] Could not sync admin password for {Email}: {Errors}",
                user.Email, string.Join(", ", reset.Errors.Select(e => e.Description)));
    }

    /// <summary>
    /// Precedence: AdminSeed:Password (trimmed), then DALSAVIK_ADMIN_PASSWORD (untrimmed), then a
    /// generated value that is logged.
    /// </summary>
    private static string ResolvePassword(IConfiguration config, string email, ILogger logger)
    {
        var configured = config["AdminSeed:Password"]?.Trim();
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;

        var env = Environment.GetEnvironmentVariable("DALSAVIK_ADMIN_PASSWORD");
        if (!string.IsNullOrWhiteSpace(env))
            return env;

        var generated = GeneratePassword();
        logger.LogWarning(
            "[Seed] No AdminSeed:Password set. Generated one-time password for {Email}: {Password}",
            email, generated);
        return generated;
    }

    private static string GeneratePassword()
    {
        // 18 bytes encode to exactly 24 Base64 characters with no '=' padding, because 18 is a
        // multiple of 3.
        var bytes = new byte[18];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }
}
