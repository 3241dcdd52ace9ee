/*
 * Handles the step after an external identity provider returns: it finds or creates the local
 * user, links the provider login and checks the license before reporting success.
 * SignInOrRegisterAsync picks a path from three things: the provider-login sign-in result, a
 * lookup by the profile email, and the register flag. The already-linked path goes straight to
 * FinalizeSignInAsync. The other paths go through LinkAndSignInAsync, which adds the login if
 * needed, signs in and then also ends in FinalizeSignInAsync. Every outcome comes back as an
 * ExternalAuthSignInResult rather than an exception. After an Ok result, a caller can use
 * CreateSession and CreateCompletionPayload to issue a session token and build the response.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services.Auth;

/// <summary>
/// Outcome of an external sign-in. Each factory sets one case: User on success, Error on failure,
/// or PendingApproval with a message when the account awaits approval.
/// </summary>
public sealed class ExternalAuthSignInResult
{
    public CloudUser? User { get; init; }
    public string? Error { get; init; }
    public bool PendingApproval { get; init; }
    public string? PendingMessage { get; init; }
    public static ExternalAuthSignInResult Ok(CloudUser user) => new() { User = user };
    public static ExternalAuthSignInResult Fail(string error) => new() { Error = error };
    public static ExternalAuthSignInResult Pending(string message) => new() { PendingApproval = true, PendingMessage = message };
}

public sealed class CloudExternalHandoffRequest
{
    public string? Code { get; set; }
    public bool Register { get; set; }
    public bool CreateCloudAccount { get; set; }
    public bool CreateLocalAccount { get; set; } = true;
    public string? LicenseTier { get; set; }
}

/// <summary>
/// Provider-agnostic post-login logic: link, create account, issue session.
/// </summary>
public sealed class CloudExternalAuthService
{
    /// <summary>
    /// IsAccountExistsError matches this text exactly, after trimming, as one of its two tests.
    /// </summary>
    public const string AccountExistsUseSignInMessage =
        "An account with this email already exists. Use Sign in instead of Sign up.";

    private readonly UserManager<CloudUser> _users;
    private readonly SignInManager<CloudUser> _signIn;
    private readonly CloudSessionService _sessions;
    private readonly CloudRegistrationService _registration;
    private readonly ILogger<CloudExternalAuthService> _log;

    public CloudExternalAuthService(
        UserManager<CloudUser> users,
        SignInManager<CloudUser> signIn,
        CloudSessionService sessions,
        CloudRegistrationService registration,
        ILogger<CloudExternalAuthService> log)
    {
        _users = users;
        _signIn = signIn;
        _sessions = sessions;
        _registration = registration;
        _log = log;
    }

    public async Task<ExternalAuthSignInResult> SignInOrRegisterAsync(
        ExternalAuthProfile profile,
        string provider,
        string licenseTier,
        bool register,
        ExternalLoginInfo? loginInfo = null)
    {
        // A caller can pass login info it has already read; otherwise it is read from the sign-in
        // manager, and a null result ends the attempt.
        loginInfo ??= await _signIn.GetExternalLoginInfoAsync();
        if (loginInfo == null)
            return ExternalAuthSignInResult.Fail("External login failed. Try again.");

        // This succeeds only when this provider key is already linked to a user, and it issues a
        // non-persistent sign-in.
        var loginResult = await _signIn.ExternalLoginSignInAsync(
            loginInfo.LoginProvider, loginInfo.ProviderKey, isPersistent: false);

        if (loginResult.Succeeded)
        {
            // In sign-up mode, a provider key that is already linked means the account exists, so
            // the caller is sent to Sign in.
            if (register)
                return ExternalAuthSignInResult.Fail(AccountExistsUseSignInMessage);

            // The linked user is loaded so the license gate and last-login update in
            // FinalizeSignInAsync can run on it.
            var linkedUser = await _users.FindByLoginAsync(loginInfo.LoginProvider, loginInfo.ProviderKey);
            return linkedUser == null
                ? ExternalAuthSignInResult.Fail("External login failed. Try again.")
                : await FinalizeSignInAsync(linkedUser);
        }

        if (loginResult.IsLockedOut)
            return ExternalAuthSignInResult.Fail("Account locked out. Try again later.");

        // The provider login is not linked yet, so the user is matched by the profile email. On
        // sign-in, an existing account with that email gets this provider login linked to it.
        var existing = await _users.FindByEmailAsync(profile.Email);
        if (existing != null)
        {
            if (register)
                return ExternalAuthSignInResult.Fail(AccountExistsUseSignInMessage);
            return await LinkAndSignInAsync(existing, loginInfo);
        }

        // Sign-in mode never creates an account; only the register flag reaches
        // RegisterExternalAsync.
        if (!register)
            return ExternalAuthSignInResult.Fail(
                "No account found for this email. Open Sign Up, choose a license plan, and register with your provider.");

        var tier = LicenseTiers.Normalize(licenseTier);
        var created = await _registration.RegisterExternalAsync(
            profile.Email, profile.DisplayName, tier, provider);
        if (created.Conflict)
            return ExternalAuthSignInResult.Fail(AccountExistsUseSignInMessage);
        if (created.Error != null)
            return ExternalAuthSignInResult.Fail(created.Error);
        // An account awaiting approval is returned without linking the login or signing in. If the
        // registration service gives no message, the tier's default pending text is used.
        if (created.PendingApproval)
            return ExternalAuthSignInResult.Pending(
                created.Message ?? RegistrationApproval.PendingRegistrationMessage(tier));

        // The registration result may not carry the user, so the user is looked up again by email
        // before linking.
        var user = created.User ?? await _users.FindByEmailAsync(profile.Email);
        if (user == null)
            return ExternalAuthSignInResult.Fail("Account was created but could not be loaded. Try signing in again.");

        return await LinkAndSignInAsync(user, loginInfo);
    }

    /// <summary>
    /// True for any error that contains "already exists" (any case) or equals the account-exists
    /// message after trimming. For example, "Email already exists" gives true, while null or
    /// whitespace gives false.
    /// </summary>
    public static bool IsAccountExistsError(string? error) =>
        !string.IsNullOrWhiteSpace(error) &&
        (error.Contains("already exists", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(error.Trim(), AccountExistsUseSignInMessage, StringComparison.Ordinal));

    /// <summary>
    /// Both timestamps use the "O" round-trip ISO 8601 format. MustChangePassword is always false
    /// for external logins.
    /// </summary>
    public ExternalAuthCompletionPayload CreateCompletionPayload(CloudUser user, CloudSession session) => new()
    {
        Token = session.Token,
        UserId = user.Id,
        Email = user.Email!,
        DisplayName = session.DisplayName,
        Role = session.Role,
        ExpiresAt = session.ExpiresAt.ToString("O"),
        MustChangePassword = false,
        LicenseTier = user.LicenseTier,
        LicenseExpiresAt = user.LicenseExpiresAt.ToString("O")
    };

    /// <summary>
    /// The session is keyed by user id and carries the display name and admin flag.
    /// </summary>
    public CloudSession CreateSession(CloudUser user) =>
        _sessions.CreateSession(user.Id, user.DisplayName, user.IsAdmin);

    private async Task<ExternalAuthSignInResult> LinkAndSignInAsync(CloudUser user, ExternalLoginInfo info)
    {
        var logins = await _users.GetLoginsAsync(user);
        // The login is added only if this provider and key pair is not already on the user, so
        // repeated sign-ins do not try to add it twice.
        if (!logins.Any(l => l.LoginProvider == info.LoginProvider && l.ProviderKey == info.ProviderKey))
        {
            var addLogin = await _users.AddLoginAsync(user, info);
            if (!addLogin.Succeeded)
            {
                _log.LogWarning("[ExternalAuth] Could not link {Provider} login for {Email}: {Errors}",
                    info.LoginProvider, user.Email, string.Join("; ", addLogin.Errors.Select(e => e.Description)));
                return ExternalAuthSignInResult.Fail("Could not link your external account.");
            }
        }

        // The user is signed in before FinalizeSignInAsync applies the license gate.
        await _signIn.SignInAsync(user, isPersistent: false);
        return await FinalizeSignInAsync(user);
    }

    private async Task<ExternalAuthSignInResult> FinalizeSignInAsync(CloudUser user)
    {
        // When the license gate blocks, its reason becomes the error and LastLoginAt is left
        // unchanged.
        if (!LicenseGate.CanUseApplication(user))
            return ExternalAuthSignInResult.Fail(LicenseGate.GetBlockReason(user));

        user.LastLoginAt = DateTime.UtcNow;
        await _users.UpdateAsync(user);
        return ExternalAuthSignInResult.Ok(user);
    }
}
