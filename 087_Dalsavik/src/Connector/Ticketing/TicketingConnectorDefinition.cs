/*
 * Declares the ticketing connector's catalog entry: its identity, its display values and four
 * action capability contracts, each with the list of settings it takes. Every contract is marked
 * as an action with input and output, is not side-effect free, and is BrowserOnly. The setting
 * names double as lookup keys. The Jira executor reads baseUrl, email, apiToken, project, summary,
 * description, issueType and timeoutMs from node settings under exactly these names, so renaming
 * one here without changing the executor leaves that setting unread.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Ticketing;

/// <summary>
/// The class holds only fixed metadata. Every member returns a constant or a freshly built list,
/// and there are no fields or other state.
/// </summary>
public class TicketingConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This must equal the ConnectorId of the executors that serve these capabilities;
    /// JiraCreateIssueExecutor returns the same "ticketing".
    /// </summary>
    public override string ConnectorId => "ticketing";
    public override string DisplayName => "Ticketing";
    public override string Icon => "🎫";
    public override string Color => "#7c3aed";
    /// <summary>
    /// The text names the same four services as the four contracts below.
    /// </summary>
    public override string Description => "Create issues in Jira, GitHub, Azure DevOps, and Zendesk.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The property is expression-bodied, so every read builds a new list of new contract objects
    /// and no instance is shared between callers. Required only marks fields in the schema. The
    /// Jira executor checks its own required values again at run time and fails the step when
    /// baseUrl, email, apiToken, project or summary is blank.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // This matches JiraCreateIssueExecutor.CapabilityId. The issueType default "Task" and
            // the timeoutMs default "15000" equal the executor's own fallbacks, so a node with a
            // missing value runs the same as one holding the default. A non-integer timeout such
            // as "1500.5" is not rejected here; it falls back to 15000 ms at run time. The four
            // issueType options only shape the picker, and the executor forwards whatever string
            // the setting holds as the issue type name.
            CapabilityId = "jiraCreateIssue",
            DisplayName  = "Jira – Create Issue",
            Icon  = "🔵", Color = "#0052cc",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.BrowserOnly,
            HasInput = true, HasOutput = true, IsSideEffectFree = false,
            Description = "Creates a new issue in a Jira project.",
            Settings =
            [
                new() { Name="baseUrl",    Label="Jira Base URL",  Type="text",     Required=true,  Placeholder="https://myorg.atlassian.net" },
                new() { Name="email",      Label="Email",          Type="text",     Required=true,  Placeholder="you@example.com" },
                new() { Name="apiToken",   Label="API Token",      Type="text",     Required=true,  IsSecret=true },
                new() { Name="project",    Label="Project Key",    Type="text",     Required=true,  Placeholder="PROJ" },
                new() { Name="summary",    Label="Summary",        Type="text",     Required=true },
                new() { Name="description",Label="Description",    Type="textarea" },
                new() { Name="issueType",  Label="Issue Type",     Type="select",   DefaultValue="Task", Options = [new() { Value="Task", Label="Task" }, new() { Value="Bug", Label="Bug" }, new() { Value="Story", Label="Story" }, new() { Value="Epic", Label="Epic" }] },
                new() { Name="timeoutMs",  Label="Timeout (ms)",   Type="number",   DefaultValue="15000" }
            ]
        },
        new()
        {
            CapabilityId = "githubCreateIssue",
            DisplayName  = "GitHub – Create Issue",
            Icon  = "🐙", Color = "#24292e",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.BrowserOnly,
            HasInput = true, HasOutput = true, IsSideEffectFree = false,
            Description = "Creates a new issue in a GitHub repository.",
            Settings =
            [
                new() { Name="owner",     Label="Owner",      Type="text",     Required=true,  Placeholder="octocat" },
                new() { Name="repo",      Label="Repository", Type="text",     Required=true,  Placeholder="Hello-World" },
                new() { Name="ghToken",   Label="GitHub Token",Type="text",    Required=true,  IsSecret=true },
                new() { Name="title",     Label="Title",      Type="text",     Required=true },
                new() { Name="body",      Label="Body",       Type="textarea" },
                new() { Name="labels",    Label="Labels (comma)",Type="text",  Placeholder="bug,priority:high" },
                new() { Name="apiBaseUrl", Label="API Base URL", Type="text", DefaultValue="https://api.github.com" },
                new() { Name="timeoutMs", Label="Timeout (ms)",Type="number",  DefaultValue="15000" }
            ]
        },
        new()
        {
            CapabilityId = "azureDevOpsCreateWorkItem",
            DisplayName  = "Azure DevOps – Create Work Item",
            Icon  = "🔷", Color = "#0078d4",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.BrowserOnly,
            HasInput = true, HasOutput = true, IsSideEffectFree = false,
            Description = "Creates a work item in an Azure DevOps project via REST API.",
            Settings =
            [
                new() { Name="organization",       Label="Organization", Type="text",     Required=true, Placeholder="myorg" },
                new() { Name="project",            Label="Project",      Type="text",     Required=true, Placeholder="MyProject" },
                new() { Name="personalAccessToken",Label="PAT",          Type="password", Required=true, IsSecret=true },
                new() { Name="workItemType",       Label="Work Item Type",Type="select",  DefaultValue="Task", Options = [new() { Value="Task", Label="Task" }, new() { Value="Bug", Label="Bug" }, new() { Value="User Story", Label="User Story" }, new() { Value="Issue", Label="Issue" }] },
                new() { Name="title",              Label="Title",        Type="text",     Required=true },
                new() { Name="description",        Label="Description",  Type="textarea" },
                new() { Name="apiBaseUrl", Label="API Base URL", Type="text", DefaultValue="https://dev.azure.com" },
                new() { Name="timeoutMs",          Label="Timeout (ms)", Type="number",   DefaultValue="15000" }
            ]
        },
        new()
        {
            CapabilityId = "zendeskCreateTicket",
            DisplayName  = "Zendesk – Create Ticket",
            Icon  = "🎟️", Color = "#03363d",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.BrowserOnly,
            HasInput = true, HasOutput = true, IsSideEffectFree = false,
            Description = "Creates a support ticket in Zendesk.",
            Settings =
            [
                new() { Name="subdomain",   Label="Subdomain",  Type="text",     Required=true,  Placeholder="mycompany" },
                new() { Name="email",       Label="Agent Email",Type="text",     Required=true },
                new() { Name="apiToken",    Label="API Token",  Type="password", Required=true,  IsSecret=true },
                new() { Name="subject",     Label="Subject",    Type="text",     Required=true },
                new() { Name="body",        Label="Body",       Type="textarea" },
                new() { Name="requesterEmail",Label="Requester Email",Type="text"},
                new() { Name="apiBaseUrl", Label="API Base URL", Type="text", DefaultValue="https://{subdomain}.zendesk.com" },
                new() { Name="priority",    Label="Priority",   Type="select",  DefaultValue="normal", Options = [new() { Value="low", Label="Low" }, new() { Value="normal", Label="Normal" }, new() { Value="high", Label="High" }, new() { Value="urgent", Label="Urgent" }] },
                new() { Name="timeoutMs",   Label="Timeout (ms)",Type="number", DefaultValue="15000" }
            ]
        }
    ];
}
