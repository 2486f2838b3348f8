/*
 * Starts a ParkingManager, TCP server and web server together on free loopback ports, and gives
 * tests an HttpClient plus polling and JSON helpers. Parallel test runs are switched off for the
 * assembly, because the tests share static storage such as TcpPortStorage and EventJournal.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Navigator_Server_v._1._0;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Navigator.Tests;

/// <summary> The program's classes joined as Program joins them, on free loopback ports. </summary>
public sealed class TestServer : IDisposable
{
    public ParkingManager Manager { get; } = new();
    public ParkingTcpServer Tcp { get; }
    public ParkingWebServer Web { get; }
    public int TcpPort { get; }
    public HttpClient Http { get; }

    public TestServer(bool startTcp = true)
    {
        TcpPort = FreePort();
        Tcp = new ParkingTcpServer("127.0.0.1", TcpPort, Manager);
        // With startTcp false, the TCP server is built but left stopped.
        if (startTcp)
            Tcp.Start();
        int httpPort = FreePort();
        Web = new ParkingWebServer(Manager, Tcp, httpPort);
        Web.Start();
        Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{httpPort}"), Timeout = TimeSpan.FromSeconds(60) };
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 50 ms and throws TimeoutException once the limit passes; the condition is
        // always checked at least once.
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("condition not reached in time");
            await Task.Delay(50);
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read and then released for a server to
        // bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public async Task<JsonElement> GetJson(string path)
    {
        var text = await Http.GetStringAsync(path);
        return JsonDocument.Parse(text).RootElement;
    }

    public async Task<(HttpStatusCode Status, JsonElement Json)> PostJson(string path, string body)
    {
        var r = await Http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));
        var text = await r.Content.ReadAsStringAsync();
        // Returns the status code even on failure, but the body must still be JSON.
        return (r.StatusCode, JsonDocument.Parse(text).RootElement);
    }

    public void Dispose()
    {
        Http.Dispose();
        Web.Stop();
        Tcp.Stop();
    }
}
