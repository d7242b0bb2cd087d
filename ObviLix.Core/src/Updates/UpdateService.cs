using System.Net.Http.Json;
using System.Reflection;

namespace ObviLix.Core.Updates;

/// <summary>Asks the vendor's API for the latest version and compares it with the running app's.</summary>
public class UpdateService
{
    private const string ApiBaseUrl = "https://vendor.example/api/";
    private static readonly HttpClient Http = new();
    private readonly string _latestUrl;

    public UpdateService() : this(ApiBaseUrl) { }

    /// <summary>Another API base, such as a server on this machine.</summary>
    public UpdateService(string apiBaseUrl) => _latestUrl = apiBaseUrl.TrimEnd('/') + "/updates/latest";

    /// <summary>
    /// Reads {"version": "1.2.3", "downloadUrl": "…"}. A server that can't be reached or answers
    /// anything else throws; the caller swallows that.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        var latest = await Http.GetFromJsonAsync<LatestRelease>(_latestUrl)
            ?? throw new InvalidDataException("The update document is empty.");
        var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        return new UpdateCheckResult(Version.Parse(latest.Version) > current, latest.Version, latest.DownloadUrl);
    }

    private sealed record LatestRelease(string Version, string? DownloadUrl);
}

public sealed record UpdateCheckResult(bool IsUpdateAvailable, string LatestVersion, string? DownloadUrl);
