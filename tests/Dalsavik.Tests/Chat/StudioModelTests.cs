using Dalsavik.Core.Engine;
using Dalsavik.MachineLearning.Chat.Ai;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Chat;

/// <summary>A GGUF written at run time, loaded by the Studio language model through the vault's GgufAiModel.</summary>
public class StudioModelTests
{
    [Fact]
    public async Task Tiny_gguf_loads_and_answers_and_the_vault_still_starts_beside_it()
    {
        // A fresh directory per run, so only tiny.gguf is present.
        var models = Directory.CreateTempSubdirectory("dalsavik-gguf-").FullName;
        TinyGguf.Write(Path.Combine(models, "tiny.gguf"));
        // DefaultChatModel "tiny" matches the file name. MaxTokens 3 yields three " hello" tokens,
        // hence "hello hello hello". ContextSize 256 stays within the file's context_length of
        // 512.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["WorkflowAi:ModelsDirectory"] = models,
            ["WorkflowAi:DefaultChatModel"] = "tiny",
            ["WorkflowAi:MaxTokens"] = "3",
            ["WorkflowAi:ContextSize"] = "256",
        }).Build();
        using var h = new EngineHarness(services => services.AddStudioLanguageModel(configuration));

        var model = h.Services.GetRequiredService<IStudioLanguageModel>();
        var answer = await model.GenerateAsync("You are terse.", "Say something.");
        // The vault configures llama.cpp too; with the library already loaded it must still start.
        var vault = await h.RunOnceAsync(EngineHarness.Chain(("memoryVault.chat", new Dictionary<string, object?>
        {
            ["message"] = "Remember this note: the boat is blue",
            ["MemoryVault:DataDirectory"] = Path.Combine(h.DataDir, "vault"),
        })));

        Assert.True(model.IsAvailable, model.GetStatus().Message);
        Assert.Equal("tiny", model.GetStatus().ModelId);
        Assert.Equal("hello hello hello", answer);
        Assert.Equal(WorkflowRunState.Completed, vault.State);
        Directory.Delete(models, true);
    }
}
