/*
 * Describes the "formInput" connector to the platform: its display metadata and three capability
 * contracts. Each contract lists its editable settings and the keys of its output object. The
 * settings named here are the keys the matching executors read from node.Settings, and the output
 * schemas list the keys those executors return. No execution logic lives here; the capabilities
 * run in CreateFormExecutor, GetSubmissionsExecutor and GetFormStatusExecutor.
 */
using System.Collections.Generic;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Business.FormInput
{
    /// <summary>
    /// ConnectorId and each CapabilityId must match the values the executors declare, because that
    /// pairing is how an executor belongs to a contract.
    /// </summary>
    public sealed class FormInputConnectorDefinition : DeviceConnectorDefinition
    {
        /// <summary>
        /// The same "formInput" id appears in all three executors in this folder.
        /// </summary>
        public override string ConnectorId => "formInput";
        public override string DisplayName => "Form Collector";
        public override string Icon => "📋";
        /// <summary>
        /// This color is repeated on each capability contract below, so changing the connector's
        /// color means changing all four places.
        /// </summary>
        public override string Color => "#059669";
        public override string Description =>
            "Collect data from users via web forms. Create custom forms with text fields, " +
            "dropdowns, checkboxes, and date pickers. Retrieve submissions for processing in " +
            "workflows. Perfect for approval requests, data collection, and user input workflows.";
        /// <summary>
        /// All three executors read and write a SQLite file under the application's base directory,
        /// so stored forms are visible only to steps running on the same host and directory.
        /// </summary>
        public override bool SupportsCloudExecution => true;

        /// <summary>
        /// Lists the keys CreateFormExecutor returns on success. In simulate mode the executor adds
        /// a _dryRun flag that is not listed here. expiresAt is an empty string when no expiry was
        /// set.
        /// </summary>
        private static readonly Dictionary<string, object> CreateFormOutputs = new()
        {
            ["formId"] = "string — unique form identifier",
            ["formUrl"] = "string — URL where users can submit the form",
            ["title"] = "string — form title",
            ["fieldCount"] = "number — number of fields in the form",
            ["expiresAt"] = "string — ISO 8601 expiration time (if set)",
            ["ok"] = "boolean — true if form was created"
        };

        /// <summary>
        /// Each submission entry carries the fields built in FormStore.GetSubmissionsAsync. The
        /// executor sets submissionCount from the returned list, so the value can be no larger than
        /// the maxResults setting.
        /// </summary>
        private static readonly Dictionary<string, object> SubmissionsOutputs = new()
        {
            ["submissions"] = "array — list of submissions {submissionId, data, submittedAt, submitterName}",
            ["submissionCount"] = "number — total submissions received",
            ["formId"] = "string — form identifier",
            ["ok"] = "boolean — true if submissions were retrieved"
        };

        /// <summary>
        /// status is computed in FormStore.GetFormStatusAsync: "closed" once the expiry has passed
        /// or the submission limit is reached. The live result also includes the stored definition,
        /// which this schema does not list.
        /// </summary>
        private static readonly Dictionary<string, object> StatusOutputs = new()
        {
            ["formId"] = "string — form identifier",
            ["title"] = "string — form title",
            ["status"] = "string — 'open' or 'closed'",
            ["submissionCount"] = "number — total submissions",
            ["createdAt"] = "string — ISO 8601 creation time",
            ["expiresAt"] = "string — ISO 8601 expiration time (if set)",
            ["ok"] = "boolean — true if status was retrieved"
        };

        /// <summary>
        /// The expression body builds a new array and contract objects on every read of this
        /// property. The order is createForm, getSubmissions, getFormStatus.
        /// </summary>
        public override IReadOnlyList<CapabilityContract> Capabilities => new[]
        {
            new CapabilityContract
            {
                // createForm writes a row to the store, so it is declared as a persistent write
                // and does not set IsSideEffectFree, unlike the other two capabilities.
                CapabilityId = "createForm",
                DisplayName = "Create Form",
                Icon = "📝",
                Color = "#059669",
                Category = "business",
                CapabilityType = CapabilityType.PersistentWrite,
                SecurityLevel = SecurityLevel.Write,
                HasInput = true,
                HasOutput = true,
                Description = "Creates a web form for collecting user input. Define fields with types " +
                    "(text, number, email, dropdown, checkbox, date). Returns a URL that can be shared " +
                    "with users. Optionally set an expiration time.",
                Settings = new[]
                {
                    new SettingDefinition { Name = "title", Label = "Form Title", Type = "text", Required = true, Placeholder = "Equipment Request Form" },
                    new SettingDefinition { Name = "description", Label = "Form Description", Type = "textarea", Placeholder = "Please fill in the details for your equipment request" },
                    new SettingDefinition { Name = "fields", Label = "Form Fields (JSON array)", Type = "textarea", Required = true, Placeholder = "[{\"name\": \"fullName\", \"label\": \"Full Name\", \"type\": \"text\", \"required\": true}, {\"name\": \"department\", \"label\": \"Department\", \"type\": \"dropdown\", \"options\": [\"IT\", \"HR\", \"Finance\"]}]" },
                    new SettingDefinition { Name = "submitButtonText", Label = "Submit Button Text", Type = "text", DefaultValue = "Submit" },
                    new SettingDefinition { Name = "successMessage", Label = "Success Message", Type = "text", DefaultValue = "Thank you! Your response has been recorded." },
                    new SettingDefinition { Name = "expiresInHours", Label = "Expires In (hours, 0 = no expiry)", Type = "number", DefaultValue = "0" },
                    new SettingDefinition { Name = "maxSubmissions", Label = "Max Submissions (0 = unlimited)", Type = "number", DefaultValue = "0" },
                    new SettingDefinition
                    {
                        Name = "requireAuth", Label = "Require Authentication", Type = "select",
                        DefaultValue = "false",
                        Options = new List<SettingOption>
                        {
                            new SettingOption { Value = "false", Label = "No — anyone with the link can submit" },
                            new SettingOption { Value = "true", Label = "Yes — require login to submit" }
                        }
                    }
                },
                OutputsSchema = CreateFormOutputs
            },
            new CapabilityContract
            {
                CapabilityId = "getSubmissions",
                DisplayName = "Get Submissions",
                Icon = "📥",
                Color = "#059669",
                Category = "business",
                CapabilityType = CapabilityType.Query,
                SecurityLevel = SecurityLevel.ReadOnly,
                HasInput = true,
                HasOutput = true,
                IsSideEffectFree = true,
                Description = "Retrieves all submissions for a form. Returns the submitted data, " +
                    "timestamps, and submitter information. Use to process collected data in subsequent " +
                    "workflow steps.",
                Settings = new[]
                {
                    new SettingDefinition { Name = "formId", Label = "Form ID", Type = "text", Required = true, Placeholder = "Form ID from the Create Form step" },
                    new SettingDefinition { Name = "sinceDate", Label = "Since Date (ISO 8601, optional)", Type = "text", Placeholder = "2024-01-01T00:00:00Z — only return submissions after this date" },
                    new SettingDefinition { Name = "maxResults", Label = "Max Results", Type = "number", DefaultValue = "100" }
                },
                OutputsSchema = SubmissionsOutputs
            },
            new CapabilityContract
            {
                CapabilityId = "getFormStatus",
                DisplayName = "Get Form Status",
                Icon = "ℹ\uFE0F",
                Color = "#059669",
                Category = "business",
                CapabilityType = CapabilityType.Query,
                SecurityLevel = SecurityLevel.ReadOnly,
                HasInput = true,
                HasOutput = true,
                IsSideEffectFree = true,
                Description = "Checks the status of a form — whether it's open or closed, how many " +
                    "submissions have been received, and when it expires.",
                Settings = new[]
                {
                    new SettingDefinition { Name = "formId", Label = "Form ID", Type = "text", Required = true, Placeholder = "Form ID from the Create Form step" }
                },
                OutputsSchema = StatusOutputs
            }
        };
    }
}
