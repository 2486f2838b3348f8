/*
 * Checks the served pages through a TestServer. The dashboard must render a controller parsed from
 * a fake status frame, every page must honour a reverse-proxy prefix, and the markup and scripts
 * must agree on function names and element ids.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Navigator.Tests;

public class PagesTests
{
    [Fact]
    public async Task DashboardListsControllerAndSpotsFromStatusFrame()
    {
        using var server = new TestServer();
        var dip = new byte[25];
        // Bytes 19 and 20 together give 0x04B0 = 1200, the number the zamer cell must show.
        dip[0] = 11; dip[1] = 3; dip[19] = 0x04; dip[20] = 0xB0; dip[23] = 1; dip[24] = 3;
        using var fake = new FakeController(server.TcpPort, FakeController.StatusData(new byte[] { 2, 1 }, new[] { dip }, 2, 2, 0));
        // Waits for the status frame to be parsed, so the page is not fetched before the spots
        // exist.
        await TestServer.WaitUntil(() => server.Manager.GetStatus().TotalSpots == 2);

        var html = await server.Http.GetStringAsync("/dashboard.html");

        Assert.Contains("Контроллер 160 (0xA0)", html);
        Assert.Contains("Тип: раздельные посты", html);
        Assert.Matches(@"<td>160</td><td>11</td><td>Петля 2</td><td>3</td>\s*<td id=""spot-occ-\d"">занят</td><td id=""spot-zamer-\d"">1200</td>", html);
    }

    [Fact]
    public async Task EveryPageCarriesTheReverseProxyPrefix()
    {
        using var server = new TestServer();
        foreach (var page in new[] { "/", "/monitor.html", "/led-board.html", "/dashboard.html", "/tcp-control.html", "/stats.html", "/description.html" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, page);
            request.Headers.Add("X-Forwarded-Prefix", "/MainMonitor/");
            var html = await (await server.Http.SendAsync(request)).Content.ReadAsStringAsync();
            // Paths in the page must start with the forwarded prefix, and no placeholder may
            // remain.
            Assert.Contains("\"/MainMonitor/", html);
            Assert.DoesNotContain("{{BASE_PATH}}", html);
        }
    }

    [Fact]
    public async Task ManagementScriptDefinesEveryButtonFunction()
    {
        using var server = new TestServer();
        var html = await server.Http.GetStringAsync("/tcp-control.html");
        var script = await server.Http.GetStringAsync("/script.js");

        var called = Regex.Matches(html, @"onclick=""(\w+)\(").Select(m => m.Groups[1].Value).Distinct().ToList();
        // Requiring one known name keeps the check from passing when the regex finds no buttons at
        // all.
        Assert.Contains("bootloaderProgram", called);
        Assert.All(called, name => Assert.Contains($"function {name}(", script));
        Assert.Equal(System.Net.HttpStatusCode.OK, (await server.Http.GetAsync("/style.css")).StatusCode);
    }

    [Fact]
    public async Task StatsPageHoldsEveryElementItsScriptReads()
    {
        using var server = new TestServer();
        var html = await server.Http.GetStringAsync("/stats.html");

        var ids = Regex.Matches(html, @"getElementById\('(\w+)'\)").Select(m => m.Groups[1].Value).Distinct().ToList();
        // One known id guards against an empty match list; each id the script reads must exist as
        // an element id in the page.
        Assert.Contains("statsTableBody", ids);
        Assert.All(ids, id => Assert.Contains($"id=\"{id}\"", html));
    }
}
