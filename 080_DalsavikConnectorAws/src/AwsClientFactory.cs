using Amazon;
using Amazon.Runtime;

namespace Dalsavik.Connector.Aws;

/// <summary>
/// Central factory that turns node setting values into AWS credentials and region endpoints.
/// All executors obtain credentials and region through this class, so credential
/// handling is consistent and secrets are never logged.
/// </summary>
internal static class AwsClientFactory
{
    /// <summary>
    /// Resolves explicit credentials from node settings.
    /// Returns null if credentials are not provided, causing the SDK to fall back
    /// to the ambient credential chain (environment variables, ~/.aws/credentials,
    /// IAM instance profile). Secrets are never written to logs.
    /// </summary>
    public static AWSCredentials? BuildCredentials(string? accessKeyId, string? secretAccessKey)
    {
        // Both halves are needed; a key ID without its secret also returns null, so a half-filled
        // pair silently uses the ambient chain rather than failing.
        if (string.IsNullOrWhiteSpace(accessKeyId) || string.IsNullOrWhiteSpace(secretAccessKey))
            return null; // Fall back to SDK's default chain

        // Only the key pair is wrapped; no session token is accepted, so temporary credentials
        // must come through the ambient chain.
        return new BasicAWSCredentials(accessKeyId, secretAccessKey);
    }

    /// <summary>
    /// Resolves the AWS region from the value stored in node settings.
    /// </summary>
    public static RegionEndpoint ResolveRegion(string region) =>
        RegionEndpoint.GetBySystemName(region);
}
