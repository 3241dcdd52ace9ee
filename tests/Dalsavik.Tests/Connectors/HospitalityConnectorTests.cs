using System.Text.Json.Nodes;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.Hospitality;
using Dalsavik.Stubs.Zigbee2Mqtt;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>
/// Hospitality connectors against stubs/Hospitality (booking, Nuki, Tado, Shelly, HTTP sensors) and, for the
/// zigbee/mqtt sensor protocols, the zigbee2mqtt frontend the code calls at localhost:8080 (stubs/Zigbee2Mqtt
/// on the Debian mosquitto).
/// </summary>
[Collection("zigbee2mqtt")] // the bridge stand-ins share the retained zigbee2mqtt/bridge/* topics on one broker
public class HospitalityConnectorTests
{
    /// <summary>
    /// The stub checks every booking and lock call against this token, so the connectors must send
    /// the same value.
    /// </summary>
    private const string Token = "pms-token";

    [Fact]
    public async Task Current_guest_gets_a_lock_code_that_is_then_revoked()
    {
        await using var srv = await HospitalityServer.StartAsync(Token);
        var now = DateTime.UtcNow;
        // Began two hours ago and ends in two days, so this is the reservation the Room 3 lookup
        // should find as current.
        srv.Reservations.Add(new("BK-7", "p1", "Room 3", now.AddHours(-2), now.AddDays(2), 2, new JsonObject { ["name"] = "Ana Marin", ["email"] = "ana@example.org", ["language"] = "ro" }));
        // Starts in five hours, inside the 24-hour window, so it is expected as the first upcoming
        // check-in.
        srv.Reservations.Add(new("BK-8", "p1", "Room 4", now.AddHours(5), now.AddDays(3), 1, new JsonObject { ["name"] = "Ion Pop" }));
        // An empty lock that the generated code is stored in and later removed from.
        srv.Locks["lock-3"] = new();
        var booking = new { source = "booking.com", apiEndpoint = srv.BaseUrl, apiKey = Token, propertyId = "p1", unitName = "Room 3", windowHours = "24" };
        var nuki = new { lockBrand = "nuki", apiEndpoint = srv.BaseUrl, apiToken = Token, lockId = "lock-3" };
        using var h = new EngineHarness();
        // No bookingId is configured: guest and code take the booking from the edges leaving res,
        // which is why they hang off res and not off start.
        var ctx = await h.RunApprovedAsync(WorkflowGraphs.Graph(
            [("start", "trigger.manual", new { }), ("res", "booking.getCurrentReservation", booking), ("guest", "booking.getGuestDetails", booking),
             ("next", "booking.getUpcomingCheckIns", booking), ("code", "smartLock.generateAccessCode", nuki), ("revoke", "smartLock.revokeAccessCode", nuki),
             ("log", "smartLock.getAccessLog", nuki), ("state", "smartLock.checkLockState", nuki)],
            ("start", "res"), ("res", "guest"), ("res", "code"), ("start", "next"), ("code", "revoke"), ("revoke", "log"), ("log", "state")));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("BK-7", ctx.Out("res").GetProperty("bookingId").GetString());
        Assert.Equal("ro", ctx.Out("guest").GetProperty("language").GetString());
        Assert.Equal("Ion Pop", ctx.Out("next").GetProperty("reservations")[0].GetProperty("guestName").GetString());
        Assert.Equal("Ana Marin", ctx.Out("code").GetProperty("guestName").GetString());
        // Only the length of the generated code is fixed, so only the length is checked.
        Assert.Equal(6, ctx.Out("code").GetProperty("accessCode").GetString()!.Length);
        Assert.True(ctx.Out("revoke").GetProperty("revoked").GetBoolean());
        // The revoke must remove the code from the stub lock as well as report revoked.
        Assert.Empty(srv.Locks["lock-3"].Codes);
        var log = ctx.Out("log").GetProperty("entries");
        // The assertions expect the newest entry first: the revoke comes ahead of the entry that
        // names the guest.
        Assert.Equal("auth-revoked", log[0].GetProperty("action").GetString());
        Assert.Equal("Ana Marin", log[1].GetProperty("name").GetString());
        Assert.True(ctx.Out("state").GetProperty("locked").GetBoolean());
    }

    [Fact]
    public async Task Thermostat_set_point_and_mode_show_in_the_zone_climate()
    {
        await using var srv = await HospitalityServer.StartAsync(Token);
        // Measured 19.5 sits below the 22.5 set point, so the climate read must show heating on.
        srv.Zones["301"] = new() { Measured = 19.5 };
        var tado = new Dictionary<string, object?> { ["brand"] = "tado", ["apiEndpoint"] = srv.BaseUrl, ["apiToken"] = Token, ["zoneId"] = "301" };
        using var h = new EngineHarness();
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
            ("thermostat.setTemperature", new(tado) { ["temperature"] = "22.5" }),
            ("thermostat.setMode", new(tado) { ["mode"] = "eco" }),
            ("thermostat.getCurrentClimate", new(tado))));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // Chain names its nodes n1, n2, n3 in order, so n3 is getCurrentClimate.
        var climate = ctx.Out("n3");
        Assert.Equal(22.5, climate.GetProperty("targetTemp").GetDouble());
        Assert.Equal(19.5, climate.GetProperty("temperature").GetDouble());
        Assert.Equal("eco", climate.GetProperty("mode").GetString());
        Assert.True(climate.GetProperty("heating").GetBoolean());
    }

    [Fact]
    public async Task Thermostat_set_point_is_read_the_same_on_a_german_host()
    {
        await using var srv = await HospitalityServer.StartAsync(Token);
        srv.Zones["302"] = new() { Measured = 19.5 };
        var tado = new Dictionary<string, object?> { ["brand"] = "tado", ["apiEndpoint"] = srv.BaseUrl, ["apiToken"] = Token, ["zoneId"] = "302" };
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE the dot is a group separator, so a culture-sensitive parse would turn "22.5"
        // into 225.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            using var h = new EngineHarness();
            var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
                ("thermostat.setTemperature", new(tado) { ["temperature"] = "22.5" }),
                ("thermostat.getCurrentClimate", new(tado))));
            Assert.Equal(22.5, ctx.Out("n2").GetProperty("targetTemp").GetDouble());
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Meter_power_passes_the_threshold_and_total_is_in_kwh()
    {
        await using var srv = await HospitalityServer.StartAsync(Token);
        // 1500 / 230 = 6.5217, asserted as 6.522, and 90 000 / 60 000 = 1.5, so the total is read
        // as watt-minutes and reported in kWh.
        srv.Meter[1] = (1500, 230, 90_000);
        // The address is host and port with no scheme, and channel "1" selects the Meter[1] entry.
        var shelly = new Dictionary<string, object?> { ["meterBrand"] = "shelly", ["deviceAddress"] = srv.HostPort, ["channel"] = "1" };
        using var h = new EngineHarness();
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
            ("energyMeter.getPowerConsumption", new(shelly)),
            ("energyMeter.checkPowerThreshold", new(shelly) { ["threshold"] = "1000" }),
            ("energyMeter.getTotalEnergy", new(shelly))));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal(6.522, ctx.Out("n1").GetProperty("current").GetDouble());
        // 1500 is above the 1000 threshold.
        Assert.True(ctx.Out("n2").GetProperty("passed").GetBoolean());
        Assert.Equal(1.5, ctx.Out("n3").GetProperty("totalEnergy").GetDouble());
    }

    [Fact]
    public async Task Sensors_read_over_http_zigbee_frontend_and_mqtt_last_message()
    {
        await using var srv = await HospitalityServer.StartAsync(Token);
        // contact false is expected to come back as open true.
        srv.Sensors["door-1"] = new JsonObject { ["contact"] = false, ["battery"] = 90 };
        srv.Sensors["smoke-1"] = new JsonObject { ["smoke"] = true };
        // Random suffixes keep these devices apart from retained topics left on the shared broker
        // by earlier runs.
        var motion = $"motion-{Guid.NewGuid():N}"[..14];
        var leak = $"leak-{Guid.NewGuid():N}"[..12];
        await using var z2m = await Zigbee2MqttStandIn.StartAsync(DeviceMqttClient.Host, DeviceMqttClient.Port,
            new Dictionary<string, string> { [motion] = "{\"occupancy\":true,\"battery\":71}" });
        // The connector calls the frontend at this fixed port, which is why these tests share one
        // collection.
        await z2m.StartFrontendAsync(8080);
        // The leak reading goes straight onto the broker, so the mqtt protocol must answer from
        // the last message on that topic.
        await using (var device = await DeviceMqttClient.ConnectAsync($"zigbee2mqtt/{leak}"))
        {
            await device.PublishAsync($"zigbee2mqtt/{leak}", "{\"water_leak\":true,\"battery\":55}");
            Assert.NotNull(await device.NextAsync(t => t == $"zigbee2mqtt/{leak}")); // delivered, so the bridge saw it too
        }
        using var h = new EngineHarness();
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
            ("hospitalitySensor.getDoorState", new() { ["protocol"] = "http", ["sensorAddress"] = $"{srv.BaseUrl}/sensors/door-1" }),
            ("hospitalitySensor.getSmokeAlarm", new() { ["protocol"] = "http", ["sensorAddress"] = $"{srv.HostPort}/sensors/smoke-1" }),
            ("hospitalitySensor.getMotionState", new() { ["sensorAddress"] = motion }),
            ("hospitalitySensor.getWaterLeak", new() { ["protocol"] = "mqtt", ["sensorAddress"] = leak })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.True(ctx.Out("n1").GetProperty("open").GetBoolean());
        Assert.Equal(90, ctx.Out("n1").GetProperty("battery").GetInt32());
        Assert.True(ctx.Out("n2").GetProperty("alarm").GetBoolean());
        Assert.True(ctx.Out("n3").GetProperty("motion").GetBoolean());
        Assert.Equal(71, ctx.Out("n3").GetProperty("battery").GetInt32());
        Assert.Equal(55, ctx.Out("n4").GetProperty("battery").GetInt32());
    }

    [Fact]
    public async Task Wrong_token_and_missing_booking_id_fail()
    {
        await using var srv = await HospitalityServer.StartAsync(Token);
        srv.Locks["lock-1"] = new();
        using var h = new EngineHarness();
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(("smartLock.generateAccessCode", new()
            { ["lockBrand"] = "nuki", ["apiEndpoint"] = srv.BaseUrl, ["apiToken"] = "stolen", ["lockId"] = "lock-1" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        // The rejected call must not leave a code behind on the lock.
        Assert.Empty(srv.Locks["lock-1"].Codes);
        // With no upstream reservation and no bookingId the step fails before any call.
        ctx = await h.RunApprovedAsync(EngineHarness.Chain(("booking.getGuestDetails", new() { ["apiEndpoint"] = srv.BaseUrl, ["apiKey"] = Token })));
        Assert.Contains("Booking ID is required", ctx.ErrorMessage);
    }
}
