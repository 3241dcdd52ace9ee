/*
 * Runs the getSubmissions capability. It reads the form id, an optional since-date and a result
 * limit from the settings, and takes the form id from an upstream JSON object only when the
 * setting is empty. In simulate mode it returns one fixed sample submission. Otherwise it queries
 * FormStore and returns the newest matching submissions along with their count.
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
    public sealed class GetSubmissionsExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "formInput";
        public override string CapabilityId => "getSubmissions";

        public override async Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
        {
            var s = node.Settings;
            var formId = s.GetValueOrDefault("formId")?.ToString() ?? "";
            // Passed to the store as text and compared against stored "o" timestamps; an empty
            // value turns the date filter off.
            var sinceDate = s.GetValueOrDefault("sinceDate")?.ToString() ?? "";
            // A missing or unparsable limit becomes 100. Other values reach SQLite unchanged, so 0
            // returns nothing and a negative limit returns all rows.
            var maxResults = int.TryParse(s.GetValueOrDefault("maxResults")?.ToString(), out var m) ? m : 100;

            var input = ResolveInput(node, ctx);
            if (input is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.Object && string.IsNullOrEmpty(formId))
                {
                    // An upstream object, such as the createForm result, supplies formId only when
                    // the setting did not.
                    if (je.TryGetProperty("formId", out var fid)) formId = fid.GetString() ?? formId;
                }
            }

            // The sample result skips the required-id check and the store entirely.
            if (ctx.ExecutionMode == ExecutionMode.Simulate)
            {
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    submissions = new[]
                    {
                        new
                        {
                            submissionId = "sub-001",
                            data = new { fullName = "John Doe", email = "john@example.com" },
                            submittedAt = DateTime.UtcNow.ToString("o"),
                            submitterName = "John Doe"
                        }
                    },
                    submissionCount = 1,
                    formId,
                    ok = true,
                    _dryRun = true
                });
            }

            if (string.IsNullOrWhiteSpace(formId))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Form ID is required. Use the Form ID from a previous Create Form step.");

            try
            {
                // The returned list is already sorted newest first and capped at maxResults by the
                // store query.
                var submissions = await FormStore.Instance.GetSubmissionsAsync(formId, sinceDate, maxResults);

                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    submissions,
                    submissionCount = submissions.Count,
                    formId,
                    ok = true
                });
            }
            catch (System.Exception ex)
            {
                // Any store failure, including a database error, becomes a general user-facing
                // failure, and the exception is handed to FailUser.
                return FailUser(node, "Unable to retrieve form submissions. Check the form ID and access settings.", ex);
            }
        }
    }
}
