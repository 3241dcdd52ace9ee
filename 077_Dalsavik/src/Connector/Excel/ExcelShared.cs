/*
 * Holds the output-schema templates used as OutputsSchema. Each template maps an output key to a
 * short "type — description" string. The parse and write-file keys match the anonymous objects the
 * executors return on success.
 */
namespace Dalsavik.Connector.Excel;

/// <summary>Output-schema templates shared by the On-Prem and Cloud Excel definitions.</summary>
internal static class ExcelShared
{
    /// <summary>
    /// These are single shared mutable instances, so changing one changes it for every definition
    /// that references it.
    /// </summary>
    internal static readonly Dictionary<string, object> ParseOutputs = new()
    {
        ["ok"] = "boolean — success flag",
        ["rows"] = "object[] — parsed rows keyed by column name",
        ["rowCount"] = "number — number of data rows parsed"
    };

    internal static readonly Dictionary<string, object> GenerateOutputs = new()
    {
        ["ok"] = "boolean — success flag",
        ["content"] = "string — base64-encoded .xlsx bytes"
    };

    internal static readonly Dictionary<string, object> WriteFileOutputs = new()
    {
        ["ok"] = "boolean — success flag",
        ["filePath"] = "string — written file path"
    };
}
