using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

public class UnitConnectorTests
{
    [Fact]
    public async Task Conversions_ChainThroughTheEngine()
    {
        using var h = new EngineHarness();
        // n2 has no value setting, so it converts the 212 produced by n1.
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("unit.convertTemperature", new() { ["value"] = "100", ["from"] = "C", ["to"] = "F" }),
            ("unit.convertLength", new() { ["from"] = "ft", ["to"] = "m", ["precision"] = "4" }), // takes 212 from upstream
            ("unit.convertPressure", new() { ["value"] = "2", ["from"] = "bar", ["to"] = "psi", ["precision"] = "3" }),
            ("unit.convertVolume", new() { ["value"] = "1", ["from"] = "gal", ["to"] = "L" }),
            ("unit.convertWeight", new() { ["value"] = "1", ["from"] = "lb", ["to"] = "g" }),
            ("unit.convertGeneric", new() { ["value"] = "3.5", ["formula"] = "(x - 1) * 2 + 1" })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        double V(string n) => ctx.Out(n).GetProperty("value").GetDouble();
        // 100 °C × 9/5 + 32 = 212 °F.
        Assert.Equal(212, V("n1"));
        // 212 ft × 0.3048 = 64.6176 m, rounded to 4 places.
        Assert.Equal(64.6176, V("n2"));
        // 2 bar is about 29.0075 psi, which rounds to 29.008 at 3 places.
        Assert.Equal(29.008, V("n3"));
        // One US gallon is 3.785411784 L, rounded here to 3.785412.
        Assert.Equal(3.785412, V("n4"));
        // One pound is exactly 453.59237 g.
        Assert.Equal(453.59237, V("n5"));
        // (3.5 - 1) * 2 + 1 = 6.
        Assert.Equal(6, V("n6"));
    }

    [Theory]
    [InlineData("unit.convertTemperature", "from", "parsec", "Unable to convert between the selected units")]
    [InlineData("unit.convertGeneric", "formula", "Math.Pow(x,2)", "The conversion formula is invalid")]
    [InlineData("unit.convertLength", "value", "abc", "A numeric value is required")]
    public async Task BadUnitFormulaOrValue_FailsTheRun(string nodeType, string key, string bad, string error)
    {
        using var h = new EngineHarness();
        // Every key the three node types read is given a valid value, and the key under test is
        // then overwritten by the bad one.
        var settings = new Dictionary<string, object?> { ["value"] = "1", ["from"] = "C", ["to"] = "K", ["formula"] = "x", [key] = bad };
        var ctx = await h.RunOnceAsync(EngineHarness.Chain((nodeType, settings)));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains(error, ctx.ErrorMessage);
    }
}
