namespace Dalsavik.Connector.ServiceNow;

/// <summary>
/// Parameters for <see cref="ServiceNowClient.UploadAttachmentAsync"/>.
/// </summary>
public sealed record UploadAttachmentRequest
{
    /// <summary>Target table, for example incident or sys_user.</summary>
    public required string TableName { get; init; }

    /// <summary>sys_id of the record that owns the attachment.</summary>
    public required string TableSysId { get; init; }

    /// <summary>File name recorded on ServiceNow.</summary>
    public required string FileName { get; init; }

    /// <summary>Raw file body.</summary>
    public required Stream Content { get; init; }

    /// <summary>MIME type reported to ServiceNow.</summary>
    public string ContentType { get; init; } = "application/octet-stream";
}
