/*
 * Declares the cloudStorage connector: its display metadata, the four capabilities it offers
 * (upload, download, list, delete), the settings each one shows and the output fields each one
 * promises. Each capability's settings begin with the six shared provider and credential settings
 * in CommonSettings, followed by settings of its own. The connector and upload capability
 * identifiers match the ConnectorId and CapabilityId strings that UploadFileExecutor declares. The
 * output dictionaries only describe each field's type and meaning as text and hold no runtime
 * values.
 */
using System.Net.Http;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.CloudStorage;

using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

// ── Cloud Storage Connector ───────────────────────────────────────────────
// Supports local filesystem and cloud providers (S3, Azure Blob, GCS)
// via a unified HTTP-based API abstraction.

public sealed class CloudStorageConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Must stay equal to UploadFileExecutor.ConnectorId, which also returns "cloudStorage".
    /// </summary>
    public override string ConnectorId       => "cloudStorage";
    public override string DisplayName       => "File Storage";
    public override string Icon              => "📁";
    /// <summary>
    /// The same colour string is repeated in every capability below, so changing the connector's
    /// colour means editing each capability's Color as well.
    /// </summary>
    public override string Color             => "#6366f1";
    public override string Description       =>
        "Upload, download, list, and delete files in local or cloud storage. " +
        "Supports local file system, Amazon S3, Azure Blob Storage, and Google Cloud Storage. " +
        "Perfect for file-based workflows, backup automation, and document management.";
    /// <summary>
    /// Declared as true for the whole connector. The local provider in UploadFileExecutor still
    /// resolves files under the application's own base directory.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Field names must match the anonymous object UploadFileExecutor returns: filePath, fileName,
    /// fileSizeKb, uploadedAt and ok. Mock runs add an extra mock flag that is not listed here.
    /// </summary>
    private static readonly Dictionary<string, object> UploadOutputs = new()
    {
        ["filePath"]    = "string — storage path of the uploaded file",
        ["fileName"]    = "string — file name",
        ["fileSizeKb"]  = "number — file size in kilobytes",
        ["uploadedAt"]  = "string — ISO 8601 upload timestamp",
        ["ok"]          = "boolean — true if upload succeeded"
    };

    /// <summary>
    /// Describes what a download step promises. Its filePath is the local destination rather than
    /// the storage path, unlike the upload and delete schemas.
    /// </summary>
    private static readonly Dictionary<string, object> DownloadOutputs = new()
    {
        ["filePath"]    = "string — local path where the file was downloaded",
        ["fileName"]    = "string — file name",
        ["fileSizeKb"]  = "number — file size in kilobytes",
        ["contentType"] = "string — detected content type",
        ["ok"]          = "boolean — true if download succeeded"
    };

    /// <summary>
    /// Unlike the other schemas, this one describes a collection: each array entry is documented as
    /// an object with name, path, sizeKb and modifiedAt.
    /// </summary>
    private static readonly Dictionary<string, object> ListOutputs = new()
    {
        ["files"]    = "array — list of files {name, path, sizeKb, modifiedAt}",
        ["fileCount"]= "number — total files found",
        ["directory"]= "string — listed directory/prefix",
        ["ok"]       = "boolean — true if listing succeeded"
    };

    /// <summary>
    /// Only reports the path and name of the removed file, plus ok; no size is promised.
    /// </summary>
    private static readonly Dictionary<string, object> DeleteOutputs = new()
    {
        ["filePath"]  = "string — deleted file path",
        ["fileName"]  = "string — deleted file name",
        ["ok"]        = "boolean — true if deletion succeeded"
    };

    /// <summary>
    /// Concat in each capability builds a new list for that capability, so this shared list is
    /// never changed. The SettingDefinition objects themselves are shared by reference across all
    /// four capabilities, so mutating one would affect every capability.
    /// </summary>
    private static readonly List<SettingDefinition> CommonSettings = new()
    {
        new SettingDefinition
        {
            // These option values are the exact strings UploadFileExecutor compares against:
            // "local" takes the file-copy path, and "s3", "azure" and "gcs" are the cases of its
            // HTTP switch. A missing value falls back to "local" there too.
            Name = "storageProvider", Label = "Storage Provider", Type = "select", DefaultValue = "local",
            Options = new List<SettingOption>
            {
                new() { Value = "local",  Label = "Local File System" },
                new() { Value = "s3",     Label = "Amazon S3" },
                new() { Value = "azure",  Label = "Azure Blob Storage" },
                new() { Value = "gcs",    Label = "Google Cloud Storage" }
            }
        },
        new SettingDefinition { Name = "basePath", Label = "Base Path / Bucket Name", Type = "text",
            DefaultValue = "storage", Placeholder = "Local folder name or cloud bucket/container name" },
        new SettingDefinition { Name = "accessKey", Label = "Access Key / Connection String", Type = "password",
            IsSecret = true, Placeholder = "Required for cloud providers (S3 key, Azure connection string, GCS key)" },
        new SettingDefinition { Name = "secretKey", Label = "Secret Key (S3/GCS only)", Type = "password",
            IsSecret = true, Placeholder = "Secret access key for S3 or GCS" },
        new SettingDefinition { Name = "region", Label = "Region (cloud only)", Type = "text",
            Placeholder = "us-east-1 / westeurope" },
        new SettingDefinition { Name = "endpointUrl", Label = "Endpoint URL (S3/GCS, optional)", Type = "text",
            Placeholder = "Leave empty for https://{bucket}.s3.amazonaws.com or https://storage.googleapis.com" }
    };

    /// <summary>
    /// Expression-bodied, so each read builds a fresh array of four contracts and fresh settings
    /// lists. Security levels rise with impact: upload is Sensitive; download and list are Safe and
    /// marked side-effect free; delete is Dangerous. Defaults are strings even for the number
    /// setting, so maxResults defaults to "100", not 100.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        new CapabilityContract
        {
            // Matches UploadFileExecutor.CapabilityId. Only destinationPath is Required; the
            // source may instead arrive from the previous step's output. The overwrite option
            // values are "true" and "false". The executor overwrites for anything other than
            // exactly "false", including a missing value.
            CapabilityId = "uploadFile",
            DisplayName  = "Upload File",
            Icon         = "⬆️",
            Color        = "#6366f1",
            Category     = "business",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.Sensitive,
            HasInput       = true,
            HasOutput      = true,
            Description    = "Uploads or saves a file to the configured storage. For local storage, copies the file to the base path. Content can come from the pipeline (e.g., a PDF generated in a previous step).",
            Settings = CommonSettings.Concat(new[]
            {
                new SettingDefinition { Name = "sourceFilePath", Label = "Source File Path", Type = "text",
                    Placeholder = "Path to the file to upload (local path)" },
                new SettingDefinition { Name = "destinationPath", Label = "Destination Path (in storage)", Type = "text", Required = true,
                    Placeholder = "reports/2024/monthly-report.pdf" },
                new SettingDefinition { Name = "overwrite", Label = "Overwrite if Exists", Type = "select",
                    DefaultValue = "true", Options = new() { new() {Value="true", Label="Yes — overwrite" }, new(){Value="false", Label="No — fail if exists"} } }
            }).ToList(),
            OutputsSchema = UploadOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "downloadFile",
            DisplayName  = "Download File",
            Icon         = "⬇️",
            Color        = "#6366f1",
            Category     = "business",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.Safe,
            HasInput       = true,
            HasOutput      = true,
            IsSideEffectFree = true,
            Description    = "Downloads a file from storage to a local path. The output includes the local file path for use in subsequent steps.",
            Settings = CommonSettings.Concat(new[]
            {
                new SettingDefinition { Name = "remotePath", Label = "File Path (in storage)", Type = "text", Required = true,
                    Placeholder = "reports/2024/monthly-report.pdf" },
                new SettingDefinition { Name = "localPath", Label = "Download To (local path)", Type = "text",
                    Placeholder = "downloads/ — folder where the file will be saved" }
            }).ToList(),
            OutputsSchema = DownloadOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "listFiles",
            DisplayName  = "List Files",
            Icon         = "📂",
            Color        = "#6366f1",
            Category     = "business",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.Safe,
            HasInput       = true,
            HasOutput      = true,
            IsSideEffectFree = true,
            Description    = "Lists files in a storage directory or bucket prefix. Returns file names, sizes, and modification dates. Supports filtering by pattern (e.g., *.pdf).",
            Settings = CommonSettings.Concat(new[]
            {
                new SettingDefinition { Name = "directory", Label = "Directory / Prefix", Type = "text", DefaultValue = "",
                    Placeholder = "reports/2024/ — leave empty for root" },
                new SettingDefinition { Name = "pattern", Label = "File Pattern (optional)", Type = "text",
                    Placeholder = "*.pdf — filter by extension or name pattern" },
                new SettingDefinition { Name = "maxResults", Label = "Max Results", Type = "number", DefaultValue = "100" }
            }).ToList(),
            OutputsSchema = ListOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "deleteFile",
            DisplayName  = "Delete File",
            Icon         = "🗑️",
            Color        = "#6366f1",
            Category     = "business",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.Dangerous,
            HasInput       = true,
            HasOutput      = true,
            Description    = "Deletes a file from storage. This action is irreversible. The file cannot be recovered after deletion.",
            Settings = CommonSettings.Concat(new[]
            {
                new SettingDefinition { Name = "filePath", Label = "File Path (in storage)", Type = "text", Required = true,
                    Placeholder = "reports/old-report.pdf" }
            }).ToList(),
            OutputsSchema = DeleteOutputs
        }
    };
}
