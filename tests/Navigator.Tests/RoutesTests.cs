/*
 * Exercises the HTTP API routes end to end. It covers settings and access-code storage, the
 * command queue for relays and post cleaning, and live data read from a FakeController. It also
 * checks that a wash is counted when a post's light goes from red to green. The access-code test
 * puts the stored code back when it finishes, because that storage is static.
 */
using System.Text.Json;
using Navigator_Server_v._1._0;
using Xunit;

namespace Navigator.Tests;

public class RoutesTests
{
    /// <summary>
    /// Builds a status with no DIP records, four posts and type 2. Inputs 0x8001 go out as 0x01,
    /// 0x80, which set inputs 0 and 15.
    /// </summary>
    private static byte[] Status(params byte[] lights) => FakeController.StatusData(lights, Array.Empty<byte[]>(), 4, 2, 0x8001);

    [Fact]
    public async Task SettingsAreSavedAndReadBackWithoutTheCode()
    {
        using var server = new TestServer();
        await server.PostJson("/api/settings/wash-name", "{\"washName\":\"Мойка у дома\"}");
        await server.PostJson("/api/settings/extra", "{\"relaysOnMonitor\":false,\"inputsOnMonitor\":false,\"counterResetHour\":6,\"counterResetMinute\":15,\"counterResetTimezoneOffset\":180,\"minRedSecondsToCountWash\":90}");

        var settings = await server.GetJson("/api/settings");
        Assert.Equal("Мойка у дома", settings.GetProperty("washName").GetString());
        Assert.Equal((false, false, 6, 15, 180, 90), (settings.GetProperty("relaysOnMonitor").GetBoolean(), settings.GetProperty("inputsOnMonitor").GetBoolean(),
            settings.GetProperty("counterResetHour").GetInt32(), settings.GetProperty("counterResetMinute").GetInt32(),
            settings.GetProperty("counterResetTimezoneOffset").GetInt32(), settings.GetProperty("minRedSecondsToCountWash").GetInt32()));
        // Fails if any field whose name contains code, in any letter case, shows up in the
        // response.
        Assert.DoesNotContain("Code", settings.GetRawText(), StringComparison.OrdinalIgnoreCase);

        var (_, empty) = await server.PostJson("/api/settings/wash-name", "{\"washName\":\"\"}");
        // An empty name is not kept; the response carries the default name instead.
        Assert.Equal("Автомойка Инфопаркинг", empty.GetProperty("washName").GetString());
        await server.PostJson("/api/settings/extra", "{\"counterResetTimezoneOffset\":0}");
    }

    [Fact]
    public async Task AccessCodeIsVerifiedAndChangedOnlyWithCurrentCode()
    {
        using var server = new TestServer();
        string current = TcpPortStorage.LoadFullMonitoringCode();

        var (_, wrong) = await server.PostJson("/api/settings/monitor-code", "{\"currentCode\":\"zzzz\",\"newCode\":\"4321\"}");
        Assert.False(wrong.GetProperty("success").GetBoolean());
        // A wrong current code must leave the stored code unchanged.
        Assert.Equal(current, TcpPortStorage.LoadFullMonitoringCode());

        var (_, changed) = await server.PostJson("/api/settings/monitor-code", $"{{\"currentCode\":\"{current}\",\"newCode\":\"4321\"}}");
        Assert.True(changed.GetProperty("success").GetBoolean());
        Assert.True((await server.PostJson("/api/settings/verify-code", "{\"code\":\"4321\"}")).Json.GetProperty("success").GetBoolean());
        // A code that differs from the new one must not verify.
        Assert.False((await server.PostJson("/api/settings/verify-code", $"{{\"code\":\"{current}x\"}}")).Json.GetProperty("success").GetBoolean());
        // Restores the original code so later tests and runs see it.
        TcpPortStorage.SaveFullMonitoringCode(current);
    }

    [Fact]
    public async Task RelayAndCleaningCommandsAreQueued()
    {
        using var server = new TestServer();
        var (_, relay) = await server.PostJson("/api/control/relay", "{\"controllerId\":\"160\",\"relayNumber\":2,\"isActive\":true}");
        await server.PostJson("/api/control/post-clean", "{\"controllerId\":\"160\",\"postNumber\":3,\"active\":false}");
        await server.PostJson("/api/control/post-clean", "{\"controllerId\":\"160\",\"postNumber\":3}");

        Assert.True(relay.GetProperty("isActive").GetBoolean());
        // Controller id "160" is decimal for 0xA0, and relay 2 switched on is queued as C5 2 1.
        Assert.Equal(new byte[] { 0xC5, 2, 1 }, server.Manager.GetNextCommand(0xA0));
        server.Manager.MarkCommandAcknowledged(0xA0);
        // Each acknowledgement moves the queue on to the next command, in posting order. Cleaning
        // with active false gives CF 3 1, and with no active field CF 3 2.
        Assert.Equal(new byte[] { 0xCF, 3, 1 }, server.Manager.GetNextCommand(0xA0));
        server.Manager.MarkCommandAcknowledged(0xA0);
        Assert.Equal(new byte[] { 0xCF, 3, 2 }, server.Manager.GetNextCommand(0xA0));
    }

    [Fact]
    public async Task LightsInputsSettingsAndDiagnosticsComeFromConnectedController()
    {
        using var server = new TestServer();
        using var fake = new FakeController(server.TcpPort, Status(1, 2));
        await TestServer.WaitUntil(() => server.Tcp.IsControllerSessionReady(0xA0));

        // The fake's opening C9 status is the last frame the server parsed.
        Assert.Equal("C9", (await server.GetJson("/tcp-diagnostic")).GetProperty("lastParsedCmd").GetString());
        var lights = await server.GetJson("/api/traffic-lights?controllerId=160");
        // Light values 1 and 2 from Status(1, 2) read back as red and green.
        Assert.Equal(new[] { "red", "green" }, lights.EnumerateArray().Take(2).Select(l => l.GetProperty("status").GetString()));
        var inputs = (await server.GetJson("/api/controller-inputs?controllerId=160")).GetProperty("inputs").EnumerateArray().Select(i => i.GetBoolean()).ToArray();
        Assert.True(inputs[0] && inputs[15] && !inputs[1]);

        var read = await server.GetJson("/api/controller-settings?controllerId=160");
        Assert.True(read.GetProperty("success").GetBoolean());
        // The read reaches the fake as an A9 C2 command. The fake's Config bytes run 1 to 24, so
        // setting24 is 24.
        Assert.Equal(24, read.GetProperty("settings").GetProperty("setting24").GetInt32());

        await server.PostJson("/api/tcp/disconnect", "");
        await TestServer.WaitUntil(() => server.Tcp.GetConnectedClientsCount() == 0);
        Assert.False((await server.GetJson("/tcp-diagnostic")).GetProperty("hasClientConnection").GetBoolean());
        // A new controller must be able to open a session after the forced disconnect.
        using var next = new FakeController(server.TcpPort, Status(2));
        await TestServer.WaitUntil(() => server.Tcp.IsControllerSessionReady(0xA0));
    }

    [Fact]
    public async Task SettingsReadWithoutControllerAnswersFailure()
    {
        using var server = new TestServer();
        // No controller 0x33 is connected, so the read gets no answer.
        var read = await server.GetJson("/api/controller-settings?controllerId=0x33");
        Assert.False(read.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task RedThenGreenPostIsCountedAndListedInStats()
    {
        using var server = new TestServer();
        await server.PostJson("/api/settings/extra", "{\"counterResetTimezoneOffset\":0,\"minRedSecondsToCountWash\":3}");
        using var fake = new FakeController(server.TcpPort, Status(2, 2, 2));
        // The third light (post 3) starts green, and before is read only once that state is seen.
        await TestServer.WaitUntil(() => server.Manager.GetTrafficLights("160")[2].Status == "green");
        int before = server.Manager.GetStatus().DailyWashedCars;

        fake.Status = Status(2, 2, 1);
        await TestServer.WaitUntil(() => server.Manager.GetTrafficLights("160")[2].Status == "red");
        // The light stays red for 3.2 s, above the 3 s minimum set at the top, so the change back
        // to green counts as a wash.
        await Task.Delay(3200);
        // Taken before the switch to green so the new row falls inside the query window.
        var since = DateTime.UtcNow;
        fake.Status = Status(2, 2, 2);
        // the counter grows before the row is written
        await TestServer.WaitUntil(() => server.Manager.GetStatus().DailyWashedCars == before + 1
            && WashStatsDbContext.QueryWashes(since, DateTime.UtcNow.AddMinutes(1)).Count == 1);

        string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var stats = await server.GetJson($"/api/stats?from={today}&to={today}");
        var wash = stats.GetProperty("events").EnumerateArray().Last();
        Assert.Equal(3, wash.GetProperty("postNumber").GetInt32());
        Assert.True(wash.GetProperty("durationSeconds").GetDouble() >= 3);
        // Comes from the posts byte, 4, in Status.
        Assert.Equal(4, stats.GetProperty("washPostsCount").GetInt32());
        // A range with no washes answers a total of 0.
        Assert.Equal(0, (await server.GetJson("/api/stats?from=2020-01-01&to=2020-01-02")).GetProperty("total").GetInt32());
    }
}
