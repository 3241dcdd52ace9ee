/*
 * Registers new cloud accounts through ASP.NET Core Identity's UserManager, either with a password
 * or after a social sign-in. Both paths validate input, reject an email already on file, build a
 * CloudUser, let LicenseTierDefaultsService set tier values, create the user, then email admins.
 * Tiers needing admin approval end with an unconfirmed account and a pending result. Other tiers
 * record a login time, email the user and return the user, with a session token only on the
 * password path. CloudRegistrationResult carries each outcome back to the caller.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

public sealed class CloudRegistrationService
{
    private readonly UserManager<CloudUser> _users;
    private readonly CloudSessionService _sessions;
    private readonly LicenseTierDefaultsService _tierDefaults;
    private readonly EmailService _email;
    private readonly ILogger<CloudRegistrationService> _log;

    public CloudRegistrationService(
        UserManager<CloudUser> users,
        CloudSessionService sessions,
        LicenseTierDefaultsService tierDefaults,
        EmailService email,
        ILogger<CloudRegistrationService> log)
    {
        _users = users;
        _sessions = sessions;
        _tierDefaults = tierDefaults;
        _email = email;
        _log = log;
    }

    /// <summary>
    /// Self-service registration. Pending tiers create an unconfirmed account and require admin approval;
    /// approved tiers create a confirmed account and return a session token.
    /// </summary>
    public async Task<CloudRegistrationResult> RegisterAsync(string email, string password, string? displayName, string? licenseTier)
    {
        // Whitespace-only values count as missing, and this check runs first so the Length test
        // below never sees null.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            return CloudRegistrationResult.Fail("Email and Password are required.");

        // Only a minimum length is checked here: a 7-character password stops here, while an
        // 8-character one can still fail Identity's own password rules inside CreateAsync.
        if (password.Length < 8)
            return CloudRegistrationResult.Fail("Password must be at least 8 characters.");

        var tier = LicenseTiers.Normalize(licenseTier);
        var normalizedEmail = email.Trim();
        // A duplicate email ends registration before any user is built; conflict: true lets the
        // caller tell this apart from validation failures.
        if (await _users.FindByEmailAsync(normalizedEmail) is not null)
        {
            return CloudRegistrationResult.Fail(
                "An account with this email already exists. Use Sign in instead of Sign up.",
                conflict: true);
        }

        // Without a display name, the text before the first '@' becomes the name; an email with no
        // '@' is used whole, since Split then returns a single element.
        var name = string.IsNullOrWhiteSpace(displayName) ? normalizedEmail.Split('@')[0] : displayName.Trim();
        var requiresApproval = LicenseTiers.RequiresAdminApproval(tier);

        // EmailConfirmed follows the approval decision: false for tiers that need approval, true
        // otherwise.
        var user = new CloudUser
        {
            UserName = normalizedEmail,
            Email = normalizedEmail,
            DisplayName = name,
            CreatedAt = DateTime.UtcNow,
            EmailConfirmed = !requiresApproval
        };

        // Tier defaults are applied before CreateAsync, so whatever they set on the user is stored
        // by the same create call.
        await _tierDefaults.ApplyNewSelfRegistrationAsync(user, tier);

        // On failure, all Identity error descriptions are joined by spaces and returned, and no
        // email is sent.
        var result = await _users.CreateAsync(user, password);
        if (!result.Succeeded)
            return CloudRegistrationResult.Fail(string.Join(" ", result.Errors.Select(e => e.Description)));

        // Notify admins of the new registration (fire-and-forget email).
        _email.SendRegistrationAdminNotificationAsync(name, normalizedEmail, tier, requiresApproval);

        // Pending accounts get no login time and no session; the result holds only the tier and a
        // message.
        if (requiresApproval)
        {
            _email.SendRegistrationPendingUserEmailAsync(name, normalizedEmail, tier);
            _log.LogInformation("[Register] Pending {Tier} license for {Email}.", tier, normalizedEmail);
            return CloudRegistrationResult.Pending(tier, normalizedEmail, name);
        }

        // This second write is needed because the login time is set after the user row already
        // exists.
        user.LastLoginAt = DateTime.UtcNow;
        await _users.UpdateAsync(user);

        _email.SendRegistrationApprovedUserEmailAsync(name, normalizedEmail, tier);

        // The session's admin flag is taken from the user as just created.
        var session = _sessions.CreateSession(user.Id, user.DisplayName, user.IsAdmin);
        _log.LogInformation("[Register] Approved Free license for {Email}.", normalizedEmail);
        return CloudRegistrationResult.Approved(session, user);
    }

    /// <summary>Self-service registration after successful social sign-in (client dialog).</summary>
    public async Task<CloudRegistrationResult> RegisterExternalAsync(
        string email, string? displayName, string? licenseTier, string provider)
    {
        if (string.IsNullOrWhiteSpace(email))
            return CloudRegistrationResult.Fail("Email is required.");

        var tier = LicenseTiers.Normalize(licenseTier);
        // Unlike RegisterAsync, this path also lowercases the email before the lookup and before
        // storing it.
        var normalizedEmail = email.Trim().ToLowerInvariant();
        if (await _users.FindByEmailAsync(normalizedEmail) is not null)
        {
            return CloudRegistrationResult.Fail(
                "An account with this email already exists. Use Sign in instead of Sign up.",
                conflict: true);
        }

        var name = string.IsNullOrWhiteSpace(displayName) ? normalizedEmail.Split('@')[0] : displayName.Trim();
        var requiresApproval = LicenseTiers.RequiresAdminApproval(tier);

        // Social accounts get a random password; they authenticate via their IdP.
        var user = new CloudUser
        {
            UserName = normalizedEmail,
            Email = normalizedEmail,
            DisplayName = name,
            CreatedAt = DateTime.UtcNow,
            EmailConfirmed = !requiresApproval
        };

        await _tierDefaults.ApplyNewSelfRegistrationAsync(user, tier);

        // 32 random bytes encode to 44 Base64 characters. The fixed suffix adds a symbol, an
        // uppercase letter, a lowercase letter and a digit, giving 48 characters that meet
        // character-class password rules whatever the random part contains.
        var randomPassword = Convert.ToBase64String(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)) + "!Aa1";
        var result = await _users.CreateAsync(user, randomPassword);
        if (!result.Succeeded)
            return CloudRegistrationResult.Fail(string.Join(" ", result.Errors.Select(e => e.Description)));

        _email.SendRegistrationAdminNotificationAsync(name, normalizedEmail, tier, requiresApproval);

        if (requiresApproval)
        {
            _email.SendRegistrationPendingUserEmailAsync(name, normalizedEmail, tier);
            _log.LogInformation("[RegisterExternal] Pending {Tier} license for {Email} via {Provider}.",
                tier, normalizedEmail, provider);
            return CloudRegistrationResult.Pending(tier, normalizedEmail, name);
        }

        user.LastLoginAt = DateTime.UtcNow;
        await _users.UpdateAsync(user);

        _email.SendRegistrationApprovedUserEmailAsync(name, normalizedEmail, tier);

        _log.LogInformation("[RegisterExternal] Approved {Tier} license for {Email} via {Provider}.",
            tier, normalizedEmail, provider);

        // No session is created on this path; the result carries only the approved user.
        return CloudRegistrationResult.Approved(session: null, user);
    }
}

/// <summary>
/// Fail sets neither Success nor PendingApproval. Pending sets both but leaves User and Session
/// null. Approved sets Success with the user, and its LicenseTier is read from the user, so it
/// reflects what the tier defaults stored rather than the requested tier string.
/// </summary>
public sealed class CloudRegistrationResult
{
    public bool Success { get; init; }
    public bool Conflict { get; init; }
    public bool PendingApproval { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }
    public CloudSession? Session { get; init; }
    public CloudUser? User { get; init; }
    public string? LicenseTier { get; init; }

    public static CloudRegistrationResult Fail(string error, bool conflict = false)
        => new() { Error = error, Conflict = conflict };

    public static CloudRegistrationResult Pending(string tier, string email, string name)
        => new()
        {
            Success = true,
            PendingApproval = true,
            LicenseTier = tier,
            Message = RegistrationApproval.PendingRegistrationMessage(tier)
        };

    public static CloudRegistrationResult Approved(CloudSession? session, CloudUser user)
        => new() { Success = true, Session = session, User = user, LicenseTier = user.LicenseTier };
}
