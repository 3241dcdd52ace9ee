/*
 * Decides whether an actor may act on an approval. CanDecide admits Administrator and Integrator
 * roles outright; for everyone else, the actor's user id, email or display name must equal the
 * designated approver. CanDecideHeadless tries one identity string in all three slots. Both sides
 * are trimmed and compared without regard to case.
 */
namespace Dalsavik.Connector.Business.Approval;

public static class ApprovalApproverRules
{
    public static bool CanDecide(
        string designatedApprover,
        string actorUserId,
        string actorEmail,
        string actorDisplayName,
        Dalsavik.Core.Engine.UserRole? actorRole)
    {
        // A null role matches neither value, so it falls through to the identity match like any
        // ordinary user.
        if (actorRole is Dalsavik.Core.Engine.UserRole.Administrator or Dalsavik.Core.Engine.UserRole.Integrator)
        {
            return true;
        }

        return MatchesDesignatedApprover(designatedApprover, actorUserId, actorEmail, actorDisplayName);
    }

    /// <summary>
    /// A headless caller has only one identity string, so it is offered as id, email and display
    /// name at once, and a match on any of them is enough.
    /// </summary>
    public static bool CanDecideHeadless(string designatedApprover, string actingIdentity) =>
        MatchesDesignatedApprover(designatedApprover, actingIdentity, actingIdentity, actingIdentity);

    public static bool MatchesDesignatedApprover(
        string designatedApprover,
        string actorUserId,
        string actorEmail,
        string actorDisplayName)
    {
        // An empty or whitespace designation matches nobody, so no non-admin can decide such a
        // request.
        if (string.IsNullOrWhiteSpace(designatedApprover))
        {
            return false;
        }

        var designated = designatedApprover.Trim();
        foreach (var candidate in Candidates(actorUserId, actorEmail, actorDisplayName))
        {
            if (string.Equals(designated, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (designated.Contains('@') && candidate.Contains('@') &&
                string.Equals(designated, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A plain name matches only a plain id or name, not the local part of an e-mail,
            // which any domain can carry.
            if (!designated.Contains('@') && !candidate.Contains('@') &&
                string.Equals(designated, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> Candidates(string? userId, string? email, string? displayName)
    {
        // Blank fields yield no candidate, and the rest come out trimmed in the order id, email,
        // display name.
        if (!string.IsNullOrWhiteSpace(userId))
        {
            yield return userId.Trim();
        }
        if (!string.IsNullOrWhiteSpace(email))
        {
            yield return email.Trim();
        }
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            yield return displayName.Trim();
        }
    }
}
