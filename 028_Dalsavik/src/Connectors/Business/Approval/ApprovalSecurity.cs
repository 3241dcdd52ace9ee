/*
 * Checks and normalizes approval input: approval IDs, statuses, comments and webhook URLs. The
 * normalizers trim their input and throw ArgumentException on bad values, and the optional ones
 * return null for blank input. The webhook check accepts https for any host but allows plain http
 * only to localhost or 127.0.0.1. The file also declares a record holding a user's identity and
 * role for resolving approver tasks, with match enforcement on by default.
 */
using System.Net;
using System.Text.RegularExpressions;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Business.Approval;

public static partial class ApprovalSecurity
{
    public const int MaxCommentsLength = 4000;
    public const int MaxTitleLength = 500;
    public const int MaxApproverLength = 320;

    /// <summary>
    /// Matches "appr-" followed by exactly 16 lowercase hex digits, such as
    /// "appr-0123456789abcdef". Uppercase hex fails because no IgnoreCase option is set.
    /// </summary>
    [GeneratedRegex(@"^appr-[a-f0-9]{16}$", RegexOptions.CultureInvariant)]
    private static partial Regex ApprovalIdPattern();

    public static bool IsValidApprovalId(string approvalId) =>
        !string.IsNullOrWhiteSpace(approvalId) && ApprovalIdPattern().IsMatch(approvalId.Trim());

    public static string NormalizeApprovalId(string approvalId)
    {
        // Trimming comes before validation, so a null argument throws NullReferenceException here
        // rather than ArgumentException.
        var trimmed = approvalId.Trim();
        if (!IsValidApprovalId(trimmed))
        {
            throw new ArgumentException("Invalid approval ID format.");
        }

        return trimmed;
    }

    public static string? NormalizeStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return null;
        }

        // For example, " Approved " becomes "approved", while any other word throws.
        var normalized = status.Trim().ToLowerInvariant();
        if (normalized is not ("pending" or "approved" or "rejected"))
        {
            throw new ArgumentException("Status must be pending, approved, or rejected.");
        }

        return normalized;
    }

    public static string? NormalizeComments(string? comments)
    {
        if (string.IsNullOrWhiteSpace(comments))
        {
            return null;
        }

        var trimmed = comments.Trim();
        // The limit is checked after trimming, so surrounding whitespace does not count toward it.
        if (trimmed.Length > MaxCommentsLength)
        {
            throw new ArgumentException($"Comments cannot exceed {MaxCommentsLength} characters.");
        }

        return trimmed;
    }

    public static bool IsAllowedWebhookUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.Equals(IPAddress.Loopback.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Identity and role for resolving approver tasks.
/// </summary>
public sealed record ApproverDecisionContext(
    string? UserId,
    string? Email,
    string? DisplayName,
    UserRole? Role,
    bool EnforceMatch = true,
    bool Headless = false);
