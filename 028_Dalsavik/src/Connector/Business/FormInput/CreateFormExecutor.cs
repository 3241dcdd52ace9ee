/*
 * Builds a new web form from the createForm node's settings and stores it. Title and fields come
 * from the settings first, and from an upstream JSON object only when the settings leave them
 * empty. In simulate mode it returns a fixed sample result before any validation. Otherwise it
 * checks the title and field array, saves the serialized definition through the shared FormStore,
 * and returns the new id and its URL.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Business.FormInput
{
    public sealed class CreateFormExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "formInput";
        public override string CapabilityId => "createForm";

        public override async Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
        {
            var s = node.Settings;
            var title = s.GetValueOrDefault("title")?.ToString() ?? "";
            var description = s.GetValueOrDefault("description")?.ToString() ?? "";
            var fieldsJson = s.GetValueOrDefault("fields")?.ToString() ?? "[]";
            var submitText = s.GetValueOrDefault("submitButtonText")?.ToString() ?? "Submit";
            var successMsg = s.GetValueOrDefault("successMessage")?.ToString() ?? "Thank you! Your response has been recorded.";
            // A missing or unparsable value becomes 0, which is treated below as no expiry; "1.5"
            // gives an expiry 90 minutes after creation.
            var expiresInHours = double.TryParse(s.GetValueOrDefault("expiresInHours")?.ToString(), out var h) ? h : 0;
            var maxSubs = int.TryParse(s.GetValueOrDefault("maxSubmissions")?.ToString(), out var m) ? m : 0;
            // Only the exact text "true" turns authentication on; any other value, or a missing
            // setting, leaves it off.
            var requireAuth = s.GetValueOrDefault("requireAuth")?.ToString() == "true";

            var input = ResolveInput(node, ctx);
            if (input is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.Object)
                {
                    // The node setting takes priority, so the input title is read only when the
                    // configured title is null or empty.
                    if (string.IsNullOrEmpty(title) && je.TryGetProperty("title", out var t)) title = t.GetString() ?? title;
                    // Fields from input are used only while the setting is absent or literally
                    // "[]"; GetRawText keeps them as JSON text so the same parse below validates
                    // both sources.
                    if (fieldsJson == "[]" && je.TryGetProperty("fields", out var f)) fieldsJson = f.GetRawText();
                }
            }

            // Simulate returns before the title and field checks, so a dry run succeeds even with
            // an empty title, and its fieldCount is a fixed sample rather than a count of the
            // fields.
            if (ctx.ExecutionMode == ExecutionMode.Simulate)
            {
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    formId = "form-dry-run-001",
                    formUrl = "/forms/form-dry-run-001",
                    title,
                    fieldCount = 3,
                    expiresAt = expiresInHours > 0 ? DateTime.UtcNow.AddHours(expiresInHours).ToString("o") : "",
                    ok = true,
                    _dryRun = true
                });
            }

            // A title of only spaces fails here, just like an empty one.
            if (string.IsNullOrWhiteSpace(title))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Form title is required.");

            int fieldCount;
            try
            {
                // Example: "[{...},{...}]" gives fieldCount 2. "{}" fails as not an array, and
                // "[]" fails as having no fields.
                using var fieldsDoc = JsonDocument.Parse(fieldsJson);
                if (fieldsDoc.RootElement.ValueKind != JsonValueKind.Array)
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Fields must be a JSON array.");
                fieldCount = fieldsDoc.RootElement.GetArrayLength();
                if (fieldCount == 0)
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "At least one form field is required.");
            }
            catch (System.Text.Json.JsonException)
            {
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "Fields must be valid JSON. Example: [{\"name\": \"email\", \"label\": \"Email\", \"type\": \"email\", \"required\": true}]");
            }

            try
            {
                // Eight random bytes become 16 lowercase hex characters, so ids look like "form-"
                // followed by 16 hex digits.
                var formId = "form-" + GenerateShortId();
                // The round-trip "o" format keeps the UTC marker that GetFormStatusAsync parses
                // back. An empty string means no expiry, and the store saves it as NULL.
                var expiresAt = expiresInHours > 0 ? DateTime.UtcNow.AddHours(expiresInHours).ToString("o") : "";

                // Store form definition
                var formDef = new
                {
                    title,
                    description,
                    fields = JsonDocument.Parse(fieldsJson).RootElement,
                    submitText,
                    successMsg,
                    maxSubmissions = maxSubs,
                    requireAuth
                };

                // maxSubs is also passed as its own column, so the status check can compare counts
                // without parsing the stored definition.
                await FormStore.Instance.SaveFormAsync(formId, title, JsonSerializer.Serialize(formDef), expiresAt, maxSubs);

                var formUrl = $"/api/forms/{formId}";

                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    formId,
                    formUrl,
                    title,
                    fieldCount,
                    expiresAt,
                    ok = true
                });
            }
            catch (Exception ex)
            {
                // Any failure from the save is reported with a general message, and the exception
                // is handed to FailUser.
                return FailUser(node, "Unable to create the form. Check the form configuration and required fields.", ex);
            }
        }

        /// <summary>
        /// Gives 16 lowercase hex characters from a cryptographic random source, and the form id is
        /// built from them.
        /// </summary>
        private static string GenerateShortId()
        {
            return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        }
    }
}
