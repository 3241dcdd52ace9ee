using Dalsavik.Core.Engine;
using Dalsavik.Stubs.WeatherApi;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>weather.current against the weather-provider stand-in (stubs/WeatherApi) through the baseUrl setting.</summary>
public class WeatherConnectorTests
{
    [Fact]
    public async Task Current_weather_geocodes_the_place_and_converts_to_fahrenheit()
    {
        await using var api = await WeatherApiServer.StartAsync();
        // At 10 °C the Fahrenheit result is 50; WMO code 61 is expected to map to the "rain"
        // condition.
        api.Add(new Station("Bergen", 60.39, 5.32, TempC: 10, HumidityPct: 88, WindKmh: 14.4, PrecipMm: 1.2, Wmo: 61));
        using var harness = new EngineHarness();

        var ctx = await harness.RunAsync(EngineHarness.Chain(("weather.current",
            new() { ["location"] = "Bergen", ["units"] = "fahrenheit", ["baseUrl"] = api.BaseUrl })));

        // On failure the assertion message shows the run's error.
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        var data = ctx.Out("n1").GetProperty("data");
        Assert.Equal("ok", data.GetProperty("status").GetString());
        // With units=fahrenheit this field holds 10 × 9/5 + 32 = 50.0.
        Assert.Equal(50.0, data.GetProperty("temperature_c").GetDouble());
        Assert.Equal("rain", data.GetProperty("condition").GetString());
        Assert.True(data.GetProperty("is_raining").GetBoolean());
    }

    [Fact]
    public async Task A_rejected_api_key_gives_the_unavailable_envelope()
    {
        await using var api = await WeatherApiServer.StartAsync();
        api.Add(new Station("Oslo", 59.91, 10.75, 3, 70, 7.2, 0, 0));
        using var harness = new EngineHarness();

        var ctx = await harness.RunAsync(EngineHarness.Chain(("weather.current",
            new() { ["location"] = "Oslo", ["provider"] = "openweathermap", ["apiKey"] = "wrong", ["baseUrl"] = api.BaseUrl })));

        // The run state is not checked; a rejected key is reported in the node's output envelope
        // instead.
        var data = ctx.Out("n1").GetProperty("data");
        Assert.Equal("unavailable", data.GetProperty("status").GetString());
        Assert.Equal("unknown", data.GetProperty("condition").GetString());
    }
}
