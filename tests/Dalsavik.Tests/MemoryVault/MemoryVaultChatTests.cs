using Dalsavik.Tests.Engine;
using Dalsavik.Core.Engine;

namespace Dalsavik.Tests.MemoryVault;

/// <summary>The memoryVault.chat node run through the engine, with no model file (the vault's own fallbacks).</summary>
public class MemoryVaultChatTests
{
    private static async Task<Dictionary<string, object?>> Chat(EngineHarness h, string message)
    {
        var graph = EngineHarness.Chain(("memoryVault.chat", new Dictionary<string, object?>
        {
            ["message"] = message,
            ["MemoryVault:DataDirectory"] = Path.Combine(h.DataDir, "vault"),
            ["MemoryVault:Provider"] = "sqlite",
        }));
        var ctx = await h.RunAsync(graph);
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        return (Dictionary<string, object?>)ctx.NodeOutputs["n1"]!;
    }

    [Fact]
    public async Task Stored_note_is_found_and_quoted_when_asked()
    {
        using var h = new EngineHarness();

        var stored = await Chat(h, "Remember this note: the garage door code is 4711");
        var answer = await Chat(h, "What is the garage door code?");

        Assert.Equal(true, stored["ok"]);
        Assert.Contains("4711", answer["answer"]?.ToString());
    }
}
