namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Options for reaching the ot-br-posix REST API on a border router.
/// </summary>
public sealed record OtBorderRouterRestOptions
{
    public string? BaseUrl { get; init; }

    /// <summary>
    /// Default is 0, used as-is when building the address unless BaseUrl is set.
    /// </summary>
    public int RestPort { get; init; }

    public string ActiveDatasetPath { get; init; } = "/node/dataset/active";

    public string PendingDatasetPath { get; init; } = "/node/dataset/pending";

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(8);
}
