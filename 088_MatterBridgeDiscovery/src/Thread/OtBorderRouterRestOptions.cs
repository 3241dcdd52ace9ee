namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Options for reaching the ot-br-posix REST API on a border router.
/// </summary>
public sealed record OtBorderRouterRestOptions
{
    public string? BaseUrl { get; init; }

    /// <summary>
    /// Default is 8081, used as-is when building the address unless BaseUrl is set.
    /// </summary>
    public int RestPort { get; init; } = 8081;

    public string ActiveDatasetPath { get; init; } = "/node/dataset/active";

    public string PendingDatasetPath { get; init; } = "/node/dataset/pending";

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(8);
}
