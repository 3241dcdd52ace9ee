using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Tests.Connectors;

/// <summary>GPIO: no GPIO chip exists here, so only the pass-through node and the trigger's no-device paths run.</summary>
public class GpioConnectorTests
{
    private static string Graph(Dictionary<string, object?> settings) => JsonSerializer.Serialize(new
    {
        nodes = new object[]
        {
            new { id = "edge", position = new { x = 0, y = 0 }, data = new { nodeType = "gpio.edge", label = "edge", settings } },
            new { id = "log", position = new { x = 200, y = 0 }, data = new { nodeType = "gpio.edge", label = "log", settings = new { } } },
        },
        edges = new[] { new { id = "e0", source = "edge", target = "log" } },
    });

    [Fact]
    public async Task Edge_node_passes_the_trigger_payload_on()
    {
        using var h = new EngineHarness();
        var ctx = await h.RunAsync(Graph(new() { ["pin"] = 17 }), new { pin = 17, edge = "Rising" });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("Rising", ctx.Out("log").GetProperty("edge").GetString());
    }

    private sealed class LogLines : ILoggerProvider, ILogger
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new();
        public ILogger CreateLogger(string category) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format) => Lines.Enqueue(format(state, ex));
        public void Dispose() { }
    }

    [Fact]
    public async Task Trigger_without_gpio_chip_or_pin_starts_no_run()
    {
        var log = new LogLines();
        using var h = new EngineHarness(s => s.AddSingleton<ILoggerProvider>(log));
        Assert.Null(await h.RunFromTriggerAsync(Graph(new() { ["pin"] = 17, ["edge"] = "Rising" }), TimeSpan.FromSeconds(1)));
        Assert.Contains(log.Lines, l => l.Contains("pin 17")); // the reason the pin cannot be opened is logged
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Assert.Null(await h.RunFromTriggerAsync(Graph(new() { ["pin"] = "x" }), TimeSpan.FromSeconds(5)));
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(2)); // a bad pin ends the stream at once
    }
}
