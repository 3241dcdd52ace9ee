namespace Dalsavik.Cloud.Data;

/// <summary>One subscription tier.</summary>
public sealed record LicenseTierInfo(
    string Id,
    string Label,
    string Description,
    string InstanceLimit);
