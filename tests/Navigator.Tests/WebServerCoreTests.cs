/*
 * Covers the web server's core behaviour. Commands posted from the site must land in the
 * controller queue, and controller ids must parse in several notations. Bad bodies must be
 * refused. It also checks the jump-to-boot frame layout, the event journal, moving the TCP port
 * and serving pages.
 */
using System.Net;
using Navigator_Server_v._1._0;
using Navigator_Server_v._1._0.Bootloader;
using Xunit;

namespace Navigator.Tests;

public class WebServerCoreTests
{
    [Fact]
    public async Task TrafficLightCommandFromSiteReachesControllerQueue()
    {
        using var server = new TestServer();
        var (_, json) = await server.PostJson("/api/control/traffic-light", "{\"controllerId\":\"160\",\"lightNumber\":3,\"status\":\"green\"}");

        // This route's answer uses a capitalised Success field, unlike the other routes.
        Assert.True(json.GetProperty("Success").GetBoolean());
        // Light 3 set to green is queued for 0xA0 (160) as C4 03 01.
        Assert.Equal(new byte[] { 0xC4, 0x03, 0x01 }, server.Manager.GetNextCommand(0xA0));
    }

    [Fact]
    public async Task ControllerIdIsDecimalHexWithPrefixOrPlainHex()
    {
        using var server = new TestServer();
        // Digits alone are read as decimal and a 0x prefix as hex, so both ids mean controller
        // 0x10.
        foreach (var id in new[] { "16", "0x10" })
            await server.PostJson("/api/control/traffic-light", $"{{\"controllerId\":\"{id}\",\"lightNumber\":1,\"status\":\"red\"}}");
        // A1 is read as plain hex, 0xA1, and red_cross is queued as status byte 3.
        await server.PostJson("/api/control/traffic-light", "{\"controllerId\":\"A1\",\"lightNumber\":1,\"status\":\"red_cross\"}");
        await server.PostJson("/api/save-settings", "{\"controllerId\":\"0x10\",\"c1Payload\":[9,1,30,0,0,0,1,2,30,0,0,0,0,1,0,9]}");

        // Two traffic-light commands plus one from save-settings.
        Assert.Equal(3, server.Manager.GetCommandQueueCount(0x10));
        // The payload is kept under the key 16:9 with its bytes unchanged, so byte 2 is 30.
        Assert.Equal(30, server.Manager.GetStatus().C1PayloadByController["16:9"][2]);
        Assert.Equal(new byte[] { 0xC4, 0x01, 0x03 }, server.Manager.GetNextCommand(0xA1));

        var (status, json) = await server.PostJson("/api/tablo/reset", "{\"controllerId\":\"300\",\"rowAddress\":\"A0\"}");
        // 300 does not fit a one-byte controller id and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.False(json.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task BadRequestBodyAnswersFailureAndQueuesNothing()
    {
        using var server = new TestServer();
        var (_, light) = await server.PostJson("/api/control/traffic-light", "{not json");
        // A program request that carries only a controller id is rejected.
        var (status, boot) = await server.PostJson("/api/bootloader/program", "{\"controllerId\":\"160\"}");

        Assert.False(light.GetProperty("Success").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.False(boot.GetProperty("success").GetBoolean());
        Assert.Equal(0, server.Manager.GetCommandQueueCount(0xA0));
    }

    [Fact]
    public void JumpToBootFrameCarriesModbusCrcLowByteFirst()
    {
        // Controller 0xA0, the A9 CD command, then its two CRC bytes.
        Assert.Equal(new byte[] { 0xFF, 0xA0, 0xA9, 0xCD, 0x8F, 0xD7 }, EvtadorBootProtocol.BuildWashEthernetJumpBoot(0xA0));
    }

    [Fact]
    public async Task JournalEntryIsReadBackThroughApiAndCleared()
    {
        using var server = new TestServer();
        // A fresh Guid makes the marker unique, so entries from other runs cannot satisfy the
        // check.
        string marker = "проверка " + Guid.NewGuid();
        EventJournal.Append("web", "test", marker, 2);

        var journal = await server.GetJson("/api/event-journal?limit=1000");
        Assert.Contains(journal.GetProperty("events").EnumerateArray(), e => e.GetProperty("summary").GetString() == marker);

        var (_, cleared) = await server.PostJson("/api/event-journal/clear", "");
        Assert.True(cleared.GetProperty("ok").GetBoolean());
        // After clearing, the default listing holds no entries at all.
        Assert.Empty((await server.GetJson("/api/event-journal")).GetProperty("events").EnumerateArray());
    }

    [Fact]
    public async Task TcpServerMovesToNewPortAndSavesIt()
    {
        using var server = new TestServer();
        int newPort = TestServer.FreePort();
        await server.PostJson("/api/tcp/stop", "");
        Assert.False((await server.GetJson("/api/tcp/status")).GetProperty("isRunning").GetBoolean());

        // The start request carries the new port, and both the status and the stored port must
        // show it.
        await server.PostJson("/api/tcp/start", $"{{\"port\":{newPort}}}");

        var status = await server.GetJson("/api/tcp/status");
        Assert.True(status.GetProperty("isRunning").GetBoolean());
        Assert.Equal(newPort, status.GetProperty("port").GetInt32());
        Assert.Equal(newPort, TcpPortStorage.LoadPort());
    }

    [Fact]
    public async Task PagesAnswerHtmlAndUnknownPathAnswers404()
    {
        using var server = new TestServer();
        foreach (var page in new[] { "/dashboard.html", "/tcp-control.html", "/description.html" })
        {
            var r = await server.Http.GetAsync(page);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            // Pages must be served as text/html, and an unknown path must answer 404.
            Assert.Equal("text/html", r.Content.Headers.ContentType?.MediaType);
        }
        Assert.Equal(HttpStatusCode.NotFound, (await server.Http.GetAsync("/no-such-page")).StatusCode);
        Assert.True((await server.GetJson("/api/status")).TryGetProperty("tcpSessionActive", out _));
    }
}
