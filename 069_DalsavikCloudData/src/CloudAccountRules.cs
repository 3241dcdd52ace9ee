namespace Dalsavik.Cloud.Data;

/// <summary>
/// Canonical rules for the cloud account/tenant model.
/// </summary>
public static class CloudAccountRules
{
    /// <summary>Parent accounts (admins) sign in to Cloud with license, branding, team, and billing.</summary>
    public static bool IsAccountOwner(CloudUser user)
        => string.IsNullOrWhiteSpace(user.OwnerUserId) && user.IsAdmin;

    /// <summary>Agent-operator users are tenant members; they never carry account billing or registration authority.</summary>
    public static bool IsTeamMember(CloudUser user)
        => !string.IsNullOrWhiteSpace(user.OwnerUserId);

    /// <summary>Tenant key for session rows, jobs, audit, flows, dead letters, shares, and runtime grouping.</summary>
    public static string ResolveAccountOwnerId(CloudUser user)
        => !string.IsNullOrWhiteSpace(user.OwnerUserId) ? user.OwnerUserId! : user.Id;
}
