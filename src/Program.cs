/*
 * RocatSetup.exe, console only. With no argument it installs or updates RoCat for the current
 * user: fetch the manifest, download the package and check its SHA-256, stop what runs from the
 * install, extract the package, keep this setup and the uninstall record, register the browser,
 * then let the daemon move Caroline's data and prefetch. --uninstall [--purge-user-data] removes it.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("windows")]

namespace RocatInstaller;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var http = new HttpClient();
        return await RunAsync(args, http, CancellationToken.None);
    }

    /// <summary>[--wait-pid N] installs; --uninstall [--purge-user-data] uninstalls.</summary>
    public static async Task<int> RunAsync(string[] args, HttpClient http, CancellationToken ct)
    {
        if (args.Contains("--uninstall"))
        {
            Installation.Uninstall(purgeUserData: args.Contains("--purge-user-data"));
            Console.WriteLine("RoCat has been removed.");
            return 0;
        }
        if (args is ["--wait-pid", var pid, ..])
            Installation.WaitForExit(int.Parse(pid), TimeSpan.FromSeconds(30));

        Installation.StopOtherInstallerInstances();
        var info = await DownloadsInfo.FetchAsync(http, ct);
        if (!info.Available)
        {
            Console.Error.WriteLine("No RoCat package is available for this version of Windows.");
            return 1;
        }
        // The download goes to the base folder, which this creates too.
        AppPaths.EnsureRootExists();
        Console.WriteLine($"Downloading RoCat {info.Version}");
        if (await DownloadAsync(http, info.Url, ct) != info.Sha256)
        {
            File.Delete(AppPaths.DownloadZipPath);
            Console.Error.WriteLine("The download is damaged (its SHA-256 does not match); nothing was installed.");
            return 1;
        }
        Installation.StopRunningApp();
        ZipFile.ExtractToDirectory(AppPaths.DownloadZipPath, AppPaths.Root, overwriteFiles: true);
        File.Delete(AppPaths.DownloadZipPath);
        Installation.KeepSetupCopy();
        Installation.RegisterUninstall(info.Version);
        BrowserRegistration.Register();
        if (CarolineImport.Message(CarolineImport.Run(ShowStep)) is { } message)
            Console.WriteLine(message);
        PrefetchFerret.Run(ShowStep);
        Console.WriteLine($"RoCat {info.Version} is installed.");
        return 0;
    }

    /// <summary>Saves the package to AppPaths.DownloadZipPath, showing DownloadProgress, and returns
    /// its SHA-256 as lowercase hex.</summary>
    private static async Task<string> DownloadAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? 0;
        await using var source = await resp.Content.ReadAsStreamAsync(ct);
        await using var file = File.Create(AppPaths.DownloadZipPath);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        long done = 0;
        for (int n; (n = await source.ReadAsync(buffer, ct)) > 0;)
        {
            await file.WriteAsync(buffer.AsMemory(0, n), ct);
            sha256.AppendData(buffer, 0, n);
            done += n;
            var p = new DownloadProgress(done, total, done / clock.Elapsed.TotalSeconds);
            Console.Write($"\r{p.FractionComplete,4:P0} of {p.TotalBytes / 1048576.0:F1} MB, {p.BytesPerSecond / 1048576.0:F1} MB/s ");
        }
        Console.WriteLine();
        return Convert.ToHexStringLower(sha256.GetHashAndReset());
    }

    private static void ShowStep(int percent, string text) => Console.WriteLine($"{percent,3}% {text}");
}
