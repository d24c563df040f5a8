/*
 * Reads the Windows build manifest over HTTP and turns it into a WindowsDownloadInfo for the
 * installer. The manifest URL depends on the Windows version unless an environment variable
 * overrides it. A manifest that lacks its version, URL or hash gives an "unavailable" result
 * instead of an exception. HTTP failures still throw.
 */
using System.Net.Http;
using System.Text.Json;

namespace RocatInstaller;

/// <summary>Windows build description, fetched from the public downloader host.</summary>
internal sealed record WindowsDownloadInfo(
    bool Available, string Version, string Url, string Sha256,
    IReadOnlyDictionary<string, PartInfo>? Parts = null);

/// <summary>
/// A downloadable extension part from the downloader's per-OS manifest.
/// </summary>
internal sealed record PartInfo(string Version, string Url, string Sha256, long Size, string? Requires = null);

internal static class DownloadsInfo
{
    /// <summary>Windows before 10 gets its own (legacy) manifest.</summary>
    public static bool IsLegacyWindows => Environment.OSVersion.Version.Major < 10;

    private static string DefaultManifestUrl =>
        IsLegacyWindows
            ? "https://downloader.vendor.example/rocat/rocat-windows-legacy.json"
            : "https://downloader.vendor.example/rocat/rocat-windows.json";

    /// <summary>
    /// Any non-empty ROCAT_MANIFEST_URL wins over the default. The property is read again on each
    /// use, so the logged URL and the fetched URL are both taken from the environment at that
    /// moment.
    /// </summary>
    private static string ManifestUrl =>
        Environment.GetEnvironmentVariable("ROCAT_MANIFEST_URL") is { Length: > 0 } env
            ? env
            : DefaultManifestUrl;

    /// <summary>Queries the per-OS build manifest for the RoCat package.</summary>
    public static async Task<WindowsDownloadInfo> FetchAsync(HttpClient http, CancellationToken ct)
    {
        Logger.Log($"DownloadsInfo: Windows {Environment.OSVersion.Version}, legacy={IsLegacyWindows}; fetching {ManifestUrl}");
        using var resp = await http.GetAsync(ManifestUrl, ct);
        // A non-success status throws HttpRequestException to the caller rather than yielding
        // Available=false.
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        var manifest = await JsonSerializer.DeserializeAsync<Manifest>(
            stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, ct);
        // A missing or empty field becomes Available=false with empty strings, so callers check
        // Available before using Url or Sha256.
        if (manifest is null || string.IsNullOrEmpty(manifest.Url) || string.IsNullOrEmpty(manifest.Version)
            || string.IsNullOrEmpty(manifest.Sha256))
        {
            Logger.Log("DownloadsInfo: the manifest has no complete RoCat package entry");
            return new WindowsDownloadInfo(false, "", "", "");
        }
        Logger.Log($"DownloadsInfo: version={manifest.Version} url={manifest.Url}");
        // The hash is lowercased so comparisons with lowercase hex digests match whatever case the
        // manifest used. Parts passes through as-is and may be null.
        return new WindowsDownloadInfo(true, manifest.Version, manifest.Url, manifest.Sha256.ToLowerInvariant(),
            manifest.Parts);
    }

    private sealed record Manifest(string Version, string Url, string Sha256, Dictionary<string, PartInfo>? Parts);
}
