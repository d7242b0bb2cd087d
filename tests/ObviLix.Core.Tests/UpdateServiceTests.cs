/*
 * Tests update checks against a one-request HTTP server on 127.0.0.1. FreePort picks a port, and
 * CheckAgainst serves a given body on it while UpdateService runs its check. CheckAgainst then
 * returns both the check's result and the path the request asked for. Other tests cover failed
 * checks and the stored on-startup setting.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using ObviLix.Core.Updates;

namespace ObviLix.Core.Tests;

public class UpdateServiceTests
{
    private static int FreePort()
    {
        // Port 0 makes the OS choose an unused port. Stopping the probe releases it so the
        // HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Checks against a server on 127.0.0.1 that answers one request with <paramref name="body"/>.</summary>
    private static async Task<(UpdateCheckResult Result, string Path)> CheckAgainst(string body)
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The server task answers exactly one request and returns its path, so the test can check
        // which endpoint UpdateService called.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });
        var result = await new UpdateService($"http://127.0.0.1:{port}/api/").CheckForUpdateAsync();
        return (result, await serve);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    [InlineData(-1, false)]
    public async Task ReportsOnlyANewerVersionWithItsAddress(int majorStep, bool expected)
    {
        var current = Assembly.GetEntryAssembly()!.GetName().Version!;
        var latest = majorStep == 0 ? current.ToString() : $"{current.Major + majorStep}.0";
        var (result, path) = await CheckAgainst($$"""{"version":"{{latest}}","downloadUrl":"https://example.test/setup.exe"}""");
        // The request path is the base address "/api/" followed by "updates/latest".
        Assert.Equal("/api/updates/latest", path);
        Assert.Equal(expected, result.IsUpdateAvailable);
        Assert.Equal(latest, result.LatestVersion);
        Assert.Equal("https://example.test/setup.exe", result.DownloadUrl);
    }

    // MainWindow swallows whatever the check throws, so a failed check must throw, not report an update.
    [Theory]
    [InlineData(null)]
    [InlineData("<html>busy</html>")]
    [InlineData("{}")]
    [InlineData("""{"version":"soon"}""")]
    public async Task AFailedCheckThrows(string? body)
    {
        // A null body starts no server, so the connection to the free port is refused and surfaces
        // as HttpRequestException.
        if (body is null)
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => new UpdateService($"http://127.0.0.1:{FreePort()}/api/").CheckForUpdateAsync());
        else
            await Assert.ThrowsAnyAsync<Exception>(() => CheckAgainst(body));
    }

    [Fact]
    public void CheckOnStartupIsOnByDefaultAndPersists()
    {
        // The test expects that with this file removed, the setting reads as on.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviLix", "update_check.txt");
        if (File.Exists(file)) File.Delete(file);
        Assert.True(UpdateCheckSettings.CheckOnStartup);
        UpdateCheckSettings.CheckOnStartup = false;
        Assert.False(UpdateCheckSettings.CheckOnStartup);
        UpdateCheckSettings.CheckOnStartup = true;
        Assert.True(UpdateCheckSettings.CheckOnStartup);
    }
}
