/*
 * Drives the server against a fake controller at address 0xA0 (160), covering the sync status
 * frame, queued UART commands and their acknowledgement, the retry limit, queue clearing at
 * session end, and bootloader flashing over HTTP. Most tests start a TestServer, connect a
 * FakeController with the shared Status payload and wait until the session is ready before acting.
 * Flashing tests post Intel HEX built by Hex, then poll the bootloader status until the job stops.
 */
using System.Net;
using System.Text.Json;
using Navigator_Server_v._1._0.Bootloader;
using Xunit;

namespace Navigator.Tests;

public class ControllerLinkTests
{
    // DIP 9 (loop 1) paired with 1 (loop 2): loop 2 occupied, measure 1200 over zero 1000.
    private static byte[] Dip()
    {
        var r = new byte[25];
        // Bytes 0 and 1 are the two loop addresses; bytes 7 and 8 come back in the first test as
        // loop 2's Sens 2 and Porog 40.
        r[0] = 9; r[1] = 1; r[2] = 1; r[3] = 30; r[7] = 2; r[8] = 40;
        r[15] = 0x03; r[16] = 0xE8; r[17] = 0x03; r[18] = 0xE0; r[23] = 1;   // loop 1: 1000 / 992, free
        // Big-endian pairs: 0x04B0 = 1200 and 0x03E8 = 1000; flag 3 marks the loop occupied,
        // against 1 for loop 1.
        r[19] = 0x04; r[20] = 0xB0; r[21] = 0x03; r[22] = 0xE8; r[24] = 3;   // loop 2: 1200 / 1000, occupied
        return r;
    }

    /// <summary>
    /// Light codes 2, 1, 3, 0 are expected back as green, red, red_cross and transparent, 4 as the
    /// post count, 1 as the wash type, and inputs 0x0005 (bits 0 and 2) as true, false, true,
    /// false.
    /// </summary>
    private static readonly byte[] Status = FakeController.StatusData(new byte[] { 2, 1, 3, 0 }, new[] { Dip() }, 4, 1, 0x0005);

    [Fact]
    public async Task SyncFrameFillsLightsLoopsPostsTypeAndInputs()
    {
        using var server = new TestServer();
        using var fake = new FakeController(server.TcpPort, Status);
        // 160 is 0xA0; two spots come from the single DIP record's two loops.
        await TestServer.WaitUntil(() => server.Tcp.GetConnectedControllerIds().Contains(160) && server.Manager.GetStatus().TotalSpots == 2);

        Assert.Equal(new[] { "green", "red", "red_cross", "transparent" },
            server.Manager.GetTrafficLights("160").Take(4).Select(l => l.Status));
        var status = server.Manager.GetStatus();
        Assert.Equal(new[] { "160" }, status.ControllerIds);
        var occupied = Assert.Single(status.Spots, s => s.IsOccupied);
        Assert.Equal((1, "Петля 2", 1200, 1000, 2, 40), (occupied.Adress1, occupied.Isloop, occupied.Zamer, occupied.Zero, occupied.Sens, occupied.Porog));
        Assert.Equal(4, server.Manager.GetControllerPostsCount("160"));
        Assert.Equal("1", server.Manager.GetControllerWashTypeRaw("160"));
        Assert.Equal(new[] { true, false, true, false }, server.Manager.GetControllerInputs("160").Take(4));
    }

    [Fact]
    public async Task QueuedCommandGoesOutAsUartFrameAndLeavesQueueOnAck()
    {
        using var server = new TestServer();
        using var fake = new FakeController(server.TcpPort, Status);
        await TestServer.WaitUntil(() => server.Tcp.IsControllerSessionReady(0xA0));

        server.Manager.AddCommandToController(0xA0, new byte[] { 0xC4, 0x03, 0x02 });

        await TestServer.WaitUntil(() => { lock (fake.Received) return fake.Received.Count > 0; });
        // An empty queue shows the fake's acknowledgement removed the command.
        await TestServer.WaitUntil(() => server.Manager.GetCommandQueueCount(0xA0) == 0);
        // Expected wire form: FF, address A0, A9, the queued bytes unchanged, then the CRC from
        // AppendCrc.
        Assert.Equal(EvtadorBootProtocol.AppendCrc(new byte[] { 0xFF, 0xA0, 0xA9, 0xC4, 0x03, 0x02 }), fake.Received[0]);
    }

    [Fact]
    public void UnacknowledgedCommandIsDroppedAfterRetryLimit()
    {
        // Each retry costs a 50 s reply timeout on the link, so the limit is driven on the manager.
        var manager = new Navigator_Server_v._1._0.ParkingManager();
        manager.AddCommandToController(0x21, new byte[] { 0xC4, 0x01, 0x01 });
        // The command stays at the head for eight rounds; the eighth IncrementCommandRetry drops
        // it.
        for (int i = 0; i < 8; i++)
        {
            Assert.Equal(0xC4, manager.GetNextCommand(0x21)[0]);
            manager.IncrementCommandRetry(0x21);
        }

        // With nothing queued, GetNextCommand yields just 0xC9.
        Assert.Equal(new byte[] { 0xC9 }, manager.GetNextCommand(0x21));
        Assert.Equal(0, manager.GetCommandQueueCount(0x21));
    }

    [Fact]
    public async Task SessionEndClearsQueueAndNextControllerIsServed()
    {
        using var server = new TestServer();
        // Disposed by hand below to end the session; AnswerCommands false leaves the C5 command
        // unacknowledged.
        var fake = new FakeController(server.TcpPort, Status) { AnswerCommands = false };
        await TestServer.WaitUntil(() => server.Tcp.IsControllerSessionReady(0xA0));
        server.Manager.AddCommandToController(0xA0, new byte[] { 0xC5, 0x01, 0x01 });
        await TestServer.WaitUntil(() => { lock (fake.Received) return fake.Received.Count > 0; });

        fake.Dispose();
        await TestServer.WaitUntil(() => server.Tcp.GetConnectedClientsCount() == 0);
        Assert.Equal(0, server.Manager.GetCommandQueueCount(0xA0));

        // A fresh connection with the same address must reach a ready session again.
        using var next = new FakeController(server.TcpPort, Status);
        await TestServer.WaitUntil(() => server.Tcp.IsControllerSessionReady(0xA0));
    }

    /// <summary>
    /// Intel HEX: records of up to 16 data bytes with type 00, a 16-bit load address and a checksum
    /// that is the two's complement of the record's byte sum, then the end record.
    /// </summary>
    private static string Hex(byte[] image, uint start)
    {
        var lines = new List<string>();
        for (int off = 0; off < image.Length; off += 16)
        {
            // 300 bytes give 18 full records and a last one of 12 (0x0C) at 0x0120.
            var rec = new List<byte> { (byte)Math.Min(16, image.Length - off), (byte)((start + off) >> 8), (byte)(start + off), 0 };
            rec.AddRange(image.Skip(off).Take(16));
            // Eight zero bytes at 0 sum to 8, so the checksum is (byte)-8 = F8.
            lines.Add(":" + Convert.ToHexString(rec.ToArray()) + ((byte)-rec.Sum(b => b)).ToString("X2"));
        }
        return string.Join("\n", lines) + "\n:00000001FF\n";
    }

    private static async Task<JsonElement> Flash(TestServer server, string body)
    {
        await server.PostJson("/api/bootloader/program", body);
        return await BootloaderResult(server);
    }

    /// <summary>
    /// Polls every 200 ms until running is false and returns that final status.
    /// </summary>
    private static async Task<JsonElement> BootloaderResult(TestServer server)
    {
        JsonElement state;
        do
        {
            await Task.Delay(200);
            state = await server.GetJson("/api/bootloader/status");
        } while (state.GetProperty("running").GetBoolean());
        return state;
    }

    [Fact]
    public async Task FlashingWritesVerifiesAndReturnsToApplication()
    {
        using var server = new TestServer();
        using var fake = new FakeController(server.TcpPort, Status);
        await TestServer.WaitUntil(() => server.Tcp.IsControllerSessionReady(0xA0));
        var image = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 3)).ToArray();

        var state = await Flash(server, JsonSerializer.Serialize(new { controllerId = "160", hexContent = Hex(image, 0) }));

        Assert.True(state.GetProperty("success").GetBoolean(), state.GetProperty("error").ToString());
        Assert.Contains("Verify OK", state.GetProperty("log").EnumerateArray().Select(l => l.GetString()));
        Assert.Equal(image, Enumerable.Range(0, 300).Select(i => fake.Flash[(uint)i]));
    }

    [Fact]
    public async Task FlashingFailsWithoutIdentifyOrWithBadHexChecksum()
    {
        using var server = new TestServer();
        using var fake = new FakeController(server.TcpPort, Status);
        await TestServer.WaitUntil(() => server.Tcp.IsControllerSessionReady(0xA0));

        // No device answers at UART address A5, so the job must stop at Identify.
        var silent = await Flash(server, JsonSerializer.Serialize(new { controllerId = "160", uartAddress = "A5", hexContent = Hex(new byte[8], 0) }));
        Assert.Contains("Identify", silent.GetProperty("error").GetString());

        // Drops the end record, then swaps the last record's checksum (F8 for these eight zero
        // bytes) for 00, so parsing must fail on the checksum.
        var badHex = Hex(new byte[8], 0).Replace("\n:00000001FF", "").TrimEnd()[..^2] + "00\n";
        var bad = await Flash(server, JsonSerializer.Serialize(new { controllerId = "160", hexContent = badHex }));
        Assert.Contains("checksum", bad.GetProperty("error").GetString());
    }

    [Fact]
    public async Task CancelDuringConnectHoldsTheJobUntilGoAppHasRun()
    {
        using var server = new TestServer();
        using var fake = new FakeController(server.TcpPort, Status);
        await TestServer.WaitUntil(() => server.Tcp.IsControllerSessionReady(0xA0));

        Assert.Equal(HttpStatusCode.OK, (await server.PostJson("/api/bootloader/connect", "")).Status);
        // Gives the connect job time to start before the cancel.
        await Task.Delay(300);
        await server.PostJson("/api/bootloader/cancel", "");
        // The cancelled job is still held, so a second connect is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.PostJson("/api/bootloader/connect", "")).Status);

        var state = await BootloaderResult(server);
        Assert.Equal("Контроллер выведен из бутлоадера", state.GetProperty("message").GetString());
    }
}
