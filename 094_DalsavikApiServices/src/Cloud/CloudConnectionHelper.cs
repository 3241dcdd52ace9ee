/*
 * Turns connection exceptions into operator-facing messages and checks whether the cloud answers.
 * ProbeReachabilityAsync tries each base URL from ExpandLoopbackCandidates against two paths in
 * order. Each attempt has its own timeout, and the first 2xx ends the probe. If nothing succeeds,
 * the error comes from DescribeConnectionFailure or the last HTTP status.
 */
namespace Dalsavik.Api.Services.Cloud;

/// <summary>
/// Helpers for reporting Dalsavik Cloud connectivity to Studio operators.
/// </summary>
public static class CloudConnectionHelper
{
    /// <summary>
    /// Applies per attempt. A loopback URL gives two hosts times two paths, so up to four attempts,
    /// or about 12 seconds, before giving up.
    /// </summary>
    private static readonly TimeSpan ProbeAttemptTimeout = TimeSpan.FromSeconds(3);

    public static string DescribeConnectionFailure(Exception ex, string cloudUrl)
    {
        // A refused connection is checked first. Loopback URLs get "make sure it is running"
        // wording, and remote ones get network and URL advice.
        if (IsConnectionRefused(ex))
        {
            if (CloudUrlResolver.IsLoopbackUrl(cloudUrl))
                return $"Cannot reach Dalsavik Cloud at {cloudUrl}. Make sure Dalsavik Cloud is running, then try again.";
            return $"Cannot reach Dalsavik Cloud at {cloudUrl}. Check your network connection and that the cloud URL is correct.";
        }

        // Timeouts from HttpClient surface as cancellation exceptions, so they are reported as a
        // slow or unresponsive cloud.
        if (ex is TaskCanceledException or OperationCanceledException)
        {
            if (CloudUrlResolver.IsLoopbackUrl(cloudUrl))
                return $"Dalsavik Cloud at {cloudUrl} is slow to respond. Wait a moment and try again — it may still be starting.";
            return $"Dalsavik Cloud at {cloudUrl} did not respond in time. Try again shortly.";
        }

        return $"Could not reach Dalsavik Cloud ({cloudUrl}).";
    }

    public static bool IsConnectionRefused(Exception ex)
    {
        // Walks the inner-exception chain because the refusal text usually sits on a wrapped
        // socket exception rather than the outer HttpRequestException.
        for (var current = ex; current != null; current = current.InnerException)
        {
            var message = current.Message;
            if (message.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
                || message.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Probes Dalsavik Cloud readiness. On dev machines, tries both <c>localhost</c> and
    /// <c>127.0.0.1</c> because Node/undici can fail on one while HttpClient succeeds on the other.
    /// </summary>
    public static async Task<CloudReachabilityResult> ProbeReachabilityAsync(
        HttpClient client,
        string cloudUrl,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);

        if (string.IsNullOrWhiteSpace(cloudUrl))
        {
            return new CloudReachabilityResult(
                Reachable: false,
                CloudUrl: null,
                StatusCode: null,
                Error: "Cloud URL is empty.");
        }

        // The normalized configured URL is what gets reported back as CloudUrl, even when the
        // loopback alternate is the one that answered.
        var configured = cloudUrl.Trim().TrimEnd('/');
        Exception? lastFailure = null;
        int? lastStatus = null;

        foreach (var baseUrl in ExpandLoopbackCandidates(configured))
        {
            foreach (var path in new[] { "/api/version/latest", "/api/cloud/status" })
            {
                try
                {
                    // The linked source ends the attempt on either the caller's cancellation or
                    // the per-attempt timeout.
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    attemptCts.CancelAfter(ProbeAttemptTimeout);
                    using var response = await client
                        .GetAsync(baseUrl + path, attemptCts.Token)
                        .ConfigureAwait(false);
                    // A non-success status is recorded, and the loop moves on to the next path or
                    // host instead of failing at once.
                    lastStatus = (int)response.StatusCode;
                    if (response.IsSuccessStatusCode)
                        return new CloudReachabilityResult(true, configured, lastStatus, null);
                }
                catch (Exception ex) when (ex is HttpRequestException
                                           or TaskCanceledException
                                           or OperationCanceledException)
                {
                    // Only the caller's own cancellation propagates; a per-attempt timeout is
                    // recorded and probing continues.
                    if (ct.IsCancellationRequested)
                        throw;
                    lastFailure = ex;
                }
            }
        }

        // If any attempt threw, that exception's description wins over any recorded HTTP status.
        var error = lastFailure is not null
            ? DescribeConnectionFailure(lastFailure, configured)
            : lastStatus is { } code
                ? $"Cloud returned HTTP {code}."
                : $"Could not reach Dalsavik Cloud ({configured}).";

        return new CloudReachabilityResult(false, configured, lastStatus, error);
    }

    internal static IEnumerable<string> ExpandLoopbackCandidates(string cloudUrl)
    {
        var primary = cloudUrl.Trim().TrimEnd('/');
        yield return primary;

        if (!Uri.TryCreate(primary, UriKind.Absolute, out var uri))
            yield break;

        string? alternateHost = uri.Host.ToLowerInvariant() switch
        {
            "localhost" => "127.0.0.1",
            "127.0.0.1" => "localhost",
            "::1" or "[::1]" => "127.0.0.1",
            _ => null
        };
        if (alternateHost is null)
            yield break;

        var alternate = new UriBuilder(uri) { Host = alternateHost }
            .Uri
            .GetLeftPart(UriPartial.Authority)
            .TrimEnd('/');
        // Skips the alternate when it equals the primary, so the same base is never probed twice.
        if (!string.Equals(alternate, primary, StringComparison.OrdinalIgnoreCase))
            yield return alternate;
    }
}

/// <summary>
/// CloudUrl is null only for empty input, StatusCode holds the last HTTP response seen, and Error
/// is null only when Reachable is true.
/// </summary>
public readonly record struct CloudReachabilityResult(
    bool Reachable,
    string? CloudUrl,
    int? StatusCode,
    string? Error);
