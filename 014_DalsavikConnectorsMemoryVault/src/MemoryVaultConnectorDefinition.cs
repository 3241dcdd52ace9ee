/*
 * Describes the Memory Vault connector to the engine: its id, display metadata, cloud support and
 * a single "chat" capability. That capability's settings are the plain-language message, the file
 * path from an earlier step and the shared model-binding fields, which are spliced in after the
 * first two. Its output schema documents the keys the chat operation may return for later steps to
 * branch on.
 */
using Dalsavik.Connectors.MemoryVault.Internal;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.MemoryVault;

/// <summary>
/// Exposes metadata only; execution for its capability lives in MemoryVaultChatExecutor.
/// </summary>
public sealed class MemoryVaultConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// MemoryVaultCapabilityExecutor.ConnectorId returns this constant, so the executors and this
    /// definition stay tied to the same connector id.
    /// </summary>
    public const string Id = "memoryVault";

    public override string ConnectorId => Id;
    public override string DisplayName => "Memory Vault";
    public override string Icon => "🧠";
    public override string Color => "#4f46e5";
    public override string Description =>
        "One block for private documents and reminders: save with OCR, ask, summarize, extract, list, remind. " +
        "Replaces a stack of OCR + field extract + AI Q&A + file store. Speak in plain language.";

    /// <summary>
    /// Cloud execution is allowed. On such a host a loopback model URL refers to that host itself,
    /// which MemoryVaultOllamaGuard rejects for remote bindings on the mysql provider.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Initialized once per definition instance and holds one contract. The message setting is
    /// optional, and filePath defaults to "{{filePath}}". If resolution leaves that as the bare
    /// placeholder, ResolveSettingsAsync drops it and the key is absent from the step's settings.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities { get; } =
    [
        new CapabilityContract
        {
            // Must equal MemoryVaultChatExecutor.CapabilityId. The output schema holds descriptive
            // strings only; of its keys, ok and message are the ones MemoryVaultOutcomeAdapter
            // reads to fail a step with the returned text.
            CapabilityId = "chat",
            DisplayName = "Memory Vault",
            Icon = "🧠",
            Color = "#4f46e5",
            Category = "ai",
            Description =
                "Save a file (OCR + fields), ask questions, summarize, preview, extract, list, " +
                "\"remind me…\", \"check due reminders\", \"acknowledge reminders\". One message (and optional file) — that is the whole product.",
            CapabilityType = CapabilityType.HybridCapability,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = true,
            HasOutput = true,
            CloudCompatible = true,
            Settings =
            [
                new("message", "What you want in plain language", "fieldPath",
                    HelpText:
                        "One field — intent is detected from the sentence alone (no label dropdowns). " +
                        "Save / extract: \"Save this and extract invoice number, total, and date\". " +
                        "Ask: \"What did we owe for acme-01?\" " +
                        "Summarize: \"Summarize {{extractedText}}\". " +
                        "Preview: \"Show {{extractedText}}\" (no save) or \"Show my last invoice\" (latest saved file). " +
                        "Extract: \"Extract total and supplier from {{extractedText}}\". " +
                        "List: \"List my documents\" / \"Recent files\" / \"What did I add?\" — optional reminders. " +
                        "Remind: \"Remind me next Tuesday at 9 to pay supplier\", " +
                        "\"Save invoice and remind me to pay tomorrow\", " +
                        "\"Check due reminders\", \"Acknowledge reminders\" (bot: Yes / Snooze 1 hour / Later). " +
                        "OCR uses your saved AI model (landing) — no {{ollamaUrl}} on the message.",
                    Required: false),
                new("filePath", "File from previous step", "fieldPath", "{{filePath}}",
                    HelpText:
                        "File from Folder Watch, Email Received, or Webhook — usually leave as {{filePath}}. " +
                        "Not the invoice or circulation path from the trigger. " +
                        "OCR uses AI model landing (not the hidden model name field)."),
                .. ModelBindingSettings.Definitions,
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["message"] = "string — reply",
                ["hasFields"] = "boolean — branch after invoice extract",
                ["supplier"] = "string | null",
                ["invoiceNumber"] = "string | null",
                ["totalAmount"] = "string | null",
                ["itemId"] = "string | null",
                ["extractedText"] = "string — OCR text",
                ["answer"] = "string | null — Q&A reply",
                ["hasHits"] = "boolean",
                ["hasDueReminders"] = "boolean",
                ["reminderIds"] = "string[]",
                ["ok"] = "boolean",
                ["intent"] = "string",
                ["hasExtractedText"] = "boolean",
                ["structuredData"] = "object | null",
                ["extractedJson"] = "string | null",
                ["hasStructuredData"] = "boolean",
                ["fields"] = "object",
                ["invoiceDate"] = "string | null",
                ["vatAmount"] = "string | null",
                ["currency"] = "string | null",
                ["documentType"] = "string | null",
                ["title"] = "string | null",
                ["stored"] = "boolean",
                ["hasReminder"] = "boolean",
                ["preview"] = "string | null",
            },
        },
    ];
}
