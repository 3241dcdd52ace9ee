/*
 * Change request input: Title is required, Risk defaults to "2" and Type to "normal", and
 * Description is optional.
 */
namespace Dalsavik.Connector.ServiceNow;

public sealed record CreateChangeRequestRequest
{
    public required string Title { get; init; }

    public string? Risk { get; init; } = "2";

    public string? Type { get; init; } = "normal";

    public string? Description { get; init; }
}
