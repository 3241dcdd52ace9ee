using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Runtime;

/// <summary>The Business connector (028): spreadsheets and form input through the engine (approvals run in the Runtime tests).</summary>
public sealed class BusinessConnectorTests : IDisposable
{
    private readonly EngineHarness _harness = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("dalsavik-sheet-").FullName;

    public void Dispose()
    {
        _harness.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private static string Out(Dalsavik.Core.Engine.ExecutionContext ctx, string node) => JsonSerializer.Serialize(ctx.NodeOutputs[node]);

    [Theory]
    [InlineData("people.csv")]
    [InlineData("people.xlsx")]
    public async Task WriteAppendAndRead_RoundTripTheRows(string file)
    {
        var path = Path.Combine(_dir, file);
        var data = JsonSerializer.Serialize(new object[] { new { name = "Ann", qty = 2 }, new { name = "Bob, Jr.", qty = 3 } });
        var steps = new List<(string, Dictionary<string, object?>)>
        {
            ("spreadsheet.writeSpreadsheet", new() { ["filePath"] = path, ["data"] = data }),
        };
        if (file.EndsWith(".csv"))
            steps.Add(("spreadsheet.appendRow", new() { ["filePath"] = path, ["rowData"] = "{\"name\":\"Cy\",\"qty\":4}" }));
        steps.Add(("spreadsheet.readSpreadsheet", new() { ["filePath"] = path }));

        var ctx = await _harness.RunAsync(EngineHarness.Chain(steps.ToArray()));
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        Assert.Contains("\"rowsWritten\":2", Out(ctx, "n1"));
        var read = Out(ctx, $"n{steps.Count}");
        Assert.Contains("\"Columns\":[\"name\",\"qty\"]", read);
        Assert.Contains("\"name\":\"Bob, Jr.\"", read);
        Assert.Contains(file.EndsWith(".csv") ? "\"RowCount\":3" : "\"RowCount\":2", read);
    }

    [Fact]
    public async Task WriteSpreadsheet_WithDataThatIsNotAnArrayOfObjects_Fails()
    {
        var ctx = await _harness.Engine.RunAsync(_harness.Engine.ParseWorkflow(EngineHarness.Chain(
                ("spreadsheet.writeSpreadsheet", new() { ["filePath"] = Path.Combine(_dir, "x.csv"), ["data"] = "[1,2]" }))),
            null, new ExecutionPolicy { Retry = new RetryPolicy { MaxAttempts = 1 } });
        Assert.NotEqual(WorkflowRunState.Completed, ctx.State);
        Assert.Contains("JSON array of objects", ctx.ErrorMessage);
        Assert.False(File.Exists(Path.Combine(_dir, "x.csv")));
    }

    [Fact]
    public async Task CreateForm_ThenItsStatusIsOpen()
    {
        var ctx = await _harness.RunAsync(EngineHarness.Chain(("formInput.createForm", new()
        {
            ["title"] = "Equipment request",
            ["fields"] = "[{\"name\":\"fullName\",\"label\":\"Full Name\",\"type\":\"text\"},{\"name\":\"dept\",\"label\":\"Dept\",\"type\":\"text\"}]",
        })));
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        var formId = JsonDocument.Parse(Out(ctx, "n1")).RootElement.GetProperty("formId").GetString()!;
        Assert.Contains("\"fieldCount\":2", Out(ctx, "n1"));

        var status = await _harness.RunAsync(EngineHarness.Chain(("formInput.getFormStatus", new() { ["formId"] = formId })));
        Assert.True(status.State == WorkflowRunState.Completed, status.ErrorMessage);
        Assert.Contains("Equipment request", Out(status, "n1"));
    }

    [Fact]
    public void CreateForm_IsReportedAsAWriteToPersistentStorage()
    {
        var wf = _harness.Engine.ParseWorkflow(EngineHarness.Chain(("formInput.createForm", new() { ["title"] = "T", ["fields"] = "[]" })));
        Assert.Contains(_harness.Registry.AnalyzeWorkflowSafety(wf).RequiredConfirmations, c => c.Contains("persistent storage"));
    }

    [Fact]
    public async Task Approval_ForAPlainName_IsNotDecidedByAnEmailWithThatLocalPart()
    {
        var store = Dalsavik.Connector.Business.Approval.ApprovalStore.Instance;
        var id = "appr-" + Guid.NewGuid().ToString("N")[..16];
        await store.CreateApprovalAsync(id, "Pay invoice 7", "", "carol", "high", "finance", "{}", DateTime.UtcNow.ToString("o"), null);
        var headless = new Dalsavik.Connectors.Business.Approval.ApproverDecisionContext(null, null, null, null, true, true);
        Assert.False((await store.DecideAsync(id, "approved", "carol@elsewhere.test", null, headless))!.Ok);
        Assert.True((await store.DecideAsync(id, "approved", "Carol", null, headless))!.Ok);
    }
}
