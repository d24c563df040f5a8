/*
 * The installer's jobs, run in this process under Wine against the real registry and file system
 * of the Wine prefix. The download host is served from memory; the package holds the stand-in
 * chrome.exe and rocatd.exe that the test command publishes to out/stubs.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Win32;
using RocatInstaller;
using Xunit;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("windows")]

namespace RocatInstaller.Tests;

/// <summary>
/// Runs the installer's entry points in this process against the user's registry hive and file
/// system, with HTTP answered from memory. Install tests go through the private RunAsync helper,
/// which builds a Served handler from a manifest and a zip made of the stub chrome.exe and
/// rocatd.exe. Daemon tests first copy rocatd.exe to AppPaths.DaemonExe with PlaceDaemon. Nothing
/// resets AppPaths folders, registry keys or the ROCAT_MANIFEST_URL variable between tests, so each
/// test sets up the state it asserts on.
/// </summary>
public sealed class InstallerTests
{
    /// <summary>
    /// Relative to HKCU; the install test reads DisplayVersion and UninstallString here, and the
    /// uninstall test expects the key to be gone.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RoCat";
    /// <summary>
    /// Resolves "..\stubs" from the test binaries' folder; Package and PlaceDaemon read chrome.exe
    /// and rocatd.exe from it.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "stubs"));
    /// <summary>
    /// The same LocalApplicationData\Caroline folder the daemon's import reads, so the tests create
    /// or delete it to pick the case the daemon sees.
    /// </summary>
    private static readonly string Caroline = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Caroline");

    [Fact]
    public async Task InstallPutsTheAppTheUninstallRecordAndTheSetupCopyInPlace()
    {
        var package = Package();
        // The manifest's hash is upper case; the check still matches.
        Assert.Equal(0, await RunAsync([], Manifest(package, Convert.ToHexString(SHA256.HashData(package))), package));

        Assert.True(File.Exists(AppPaths.ClientExe));
        Assert.True(File.Exists(AppPaths.DaemonExe));
        // The zip is deleted after extraction, while the extracted executables and the setup copy
        // stay.
        Assert.False(File.Exists(AppPaths.DownloadZipPath));
        Assert.True(File.Exists(AppPaths.SetupExe));
        using var record = Registry.CurrentUser.OpenSubKey(UninstallKey);
        // "1.2.3" is the version field written by Manifest.
        Assert.Equal("1.2.3", record.GetValue("DisplayVersion"));
        Assert.Equal($"\"{AppPaths.SetupExe}\" --uninstall", record.GetValue("UninstallString"));
    }

    [Fact]
    public void RegisterMakesRoCatABrowserAndAnOpenerForItsFileTypes()
    {
        BrowserRegistration.Register();

        // Wine's user SID, S-1-5-21-0-0-0-1000, gives this id.
        Assert.Equal("RoCat.ZUKU7DOIX7E2ZZPG4ONZVKN5BY", BrowserRegistration.AppUserModelId);
        // The default value of the open command, which the empty value name selects.
        Assert.Equal($"\"{AppPaths.ClientExe}\" --single-argument %1",
            Value(@"Software\Classes\RoCatHTM\shell\open\command", ""));
        Assert.Equal("", Value(@"Software\Classes\RoCatMagnet", "URL Protocol"));
        var caps = @"Software\Clients\StartMenuInternet\RoCat\Capabilities";
        Assert.Equal("RoCatPDF", Value(caps + @"\FileAssociations", ".pdf"));
        Assert.Equal("RoCatVideo", Value(caps + @"\FileAssociations", ".mkv"));
        Assert.Equal("RoCatMagnet", Value(caps + @"\URLAssociations", "magnet"));
        // RegisteredApplications points at the Capabilities key, the same path whose
        // FileAssociations and URLAssociations are checked above.
        Assert.Equal(caps, Value(@"Software\RegisteredApplications", "RoCat"));
        // Only the value's presence is checked, not its content.
        Assert.NotNull(Value(@"Software\Classes\.torrent\OpenWithProgids", "RoCatTorrent"));
        Assert.Equal("GpuPreference=2;", Value(@"Software\Microsoft\DirectX\UserGpuPreferences", AppPaths.ClientExe));
    }

    [Fact]
    public void CarolineImportMovesHerDataOrReportsThatThereIsNone()
    {
        PlaceDaemon();
        // With no Caroline folder, the daemon reports found false and exits 0, and Message then
        // has nothing to say.
        if (Directory.Exists(Caroline))
            Directory.Delete(Caroline, recursive: true);
        var none = CarolineImport.Run();
        Assert.Equal((0, false, false, false), (none.ExitCode, none.Found, none.Imported, none.Removed));
        Assert.Null(CarolineImport.Message(none));

        WriteCarolineBookmarks();
        var steps = new List<int>();
        // One Bookmarks file means the daemon prints one progress line, (0+1)*100/1 = 100; its
        // closing JSON line has no '%' mark, so ProgressLines does not report it.
        var moved = CarolineImport.Run((percent, _) => steps.Add(percent));
        Assert.Equal((0, true, true, true), (moved.ExitCode, moved.Found, moved.Imported, moved.Removed));
        Assert.Null(moved.Error);
        Assert.Null(CarolineImport.Message(moved));
        Assert.Equal([100], steps);
        // The copy keeps the path relative to the Caroline folder, here Default\Bookmarks, under
        // DaemonData\Caroline.
        Assert.True(File.Exists(Path.Combine(AppPaths.DaemonData, "Caroline", "Default", "Bookmarks")));
        Assert.False(Directory.Exists(Caroline));
    }

    [Fact]
    public void CarolineImportThatFailsOrCannotRemoveTheOldFolderSaysWhy()
    {
        PlaceDaemon();
        // A file nobody else may open stops the copy; one nobody may delete stops the removal.
        using (new FileStream(WriteCarolineBookmarks(), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // FileShare.None keeps File.Copy from opening the source, so the daemon takes its
            // first catch: exit 1, imported false.
            var failed = CarolineImport.Run();
            Assert.Equal((1, false), (failed.ExitCode, failed.Imported));
            Assert.StartsWith("Caroline could not be moved into RoCat.", CarolineImport.Message(failed));
            // Message ends with the daemon's exception text, so it must equal "Reason: " plus
            // Error.
            Assert.EndsWith("Reason: " + failed.Error, CarolineImport.Message(failed));
        }
        // FileShare.Read lets the copy succeed, but the open handle makes Directory.Delete fail:
        // exit 2, imported true, removed false.
        using (new FileStream(WriteCarolineBookmarks(), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var partly = CarolineImport.Run();
            Assert.Equal((2, true, false), (partly.ExitCode, partly.Imported, partly.Removed));
            Assert.Contains("could not be removed completely", CarolineImport.Message(partly));
            Assert.NotNull(partly.Error);
        }
        // The failed removal left the folder behind, and it can be deleted only after the handle
        // is closed.
        Directory.Delete(Caroline, recursive: true);
    }

    [Fact]
    public void PrefetchReportsProgressAndFillsTheCache()
    {
        PlaceDaemon();
        var steps = new List<(int, string)>();
        PrefetchFerret.Run((percent, text) => steps.Add((percent, text)));
        // The last line the daemon writes is "100% ferret cache ready"; ProgressLines trims the
        // text after '%'.
        Assert.Equal((100, "ferret cache ready"), steps[^1]);
        Assert.True(Directory.Exists(Path.Combine(AppPaths.DaemonData, "ferret")));
    }

    [Fact]
    public async Task IncompleteManifestMeansNothingToInstall()
    {
        // The manifest has no sha256, so FetchAsync reports nothing available and RunAsync returns
        // 1 before any download.
        var http = Host("""{"version":"1.2.3","url":"http://rocat.test/rocat.zip"}"""u8.ToArray(), null);
        Assert.False((await DownloadsInfo.FetchAsync(http, TestContext.Current.CancellationToken)).Available);
        Assert.Equal(1, await Program.RunAsync([], http, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task DownloadWithTheWrongHashIsRefusedAndDeleted()
    {
        var package = Package();
        // The hash of the bytes 1, 2, 3 cannot match the package, so RunAsync deletes the zip and
        // returns 1.
        Assert.Equal(1, await RunAsync([], Manifest(package, Convert.ToHexStringLower(SHA256.HashData([1, 2, 3]))), package));
        Assert.False(File.Exists(AppPaths.DownloadZipPath));
    }

    [Fact]
    public async Task UninstallRemovesKeysShortcutsAndFilesAndUserDataOnlyWhenPurged()
    {
        var package = Package();
        Assert.Equal(0, await RunAsync([], Manifest(package, Convert.ToHexStringLower(SHA256.HashData(package))), package));
        // The chrome stub sleeps forever, so HasExited below can only be true if uninstall stopped
        // it.
        using var browser = System.Diagnostics.Process.Start(AppPaths.ClientExe);
        // User data written before the plain uninstall must survive it.
        Directory.CreateDirectory(AppPaths.UserData);
        File.WriteAllText(Path.Combine(AppPaths.UserData, "Preferences"), "{}");
        // The same two paths ShortcutManager deletes.
        var links = new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }
            .Select(folder => Path.Combine(Environment.GetFolderPath(folder), "RoCat.lnk")).ToArray();
        foreach (var link in links)
            File.WriteAllText(link, "");

        // The uninstall branch returns before the HttpClient is used, so null is passed.
        Assert.Equal(0, await Program.RunAsync(["--uninstall"], null, TestContext.Current.CancellationToken));
        Assert.True(browser.HasExited);
        Assert.False(Directory.Exists(AppPaths.Root));
        Assert.All(links, link => Assert.False(File.Exists(link)));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\RoCatHTM"));
        Assert.Null(Value(@"Software\RegisteredApplications", "RoCat"));
        // Root is gone yet UserData still exists, so UserData lies outside Root.
        Assert.True(File.Exists(Path.Combine(AppPaths.UserData, "Preferences")));
        // The setup copy deletes itself a couple of seconds later.
        await Until(() => !File.Exists(AppPaths.SetupExe));

        // The second pass purges user and daemon data, and the setup copy later removes the base
        // folder.
        Assert.Equal(0, await Program.RunAsync(["--uninstall", "--purge-user-data"], null, TestContext.Current.CancellationToken));
        Assert.False(Directory.Exists(AppPaths.UserData));
        Assert.False(Directory.Exists(AppPaths.DaemonData));
        await Until(() => !Directory.Exists(AppPaths.Base));
    }

    private static byte[] Package()
    {
        using var zip = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory is written
        // into the stream.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(Path.Combine(Stubs, "chrome.exe"), "chrome.exe");
            archive.CreateEntryFromFile(Path.Combine(Stubs, "rocatd.exe"), "rocatd.exe");
        }
        return zip.ToArray();
    }

    /// <summary>
    /// The $$ raw string keeps single braces as JSON and interpolates only {{sha256}}.
    /// </summary>
    private static byte[] Manifest(byte[] package, string sha256) =>
        System.Text.Encoding.UTF8.GetBytes($$"""{"version":"1.2.3","url":"http://rocat.test/rocat.zip","sha256":"{{sha256}}"}""");

    private static Task<int> RunAsync(string[] args, byte[] manifest, byte[] package) =>
        Program.RunAsync(args, Host(manifest, package), TestContext.Current.CancellationToken);

    /// <summary>Points the installer at a download host that serves the manifest and the package.</summary>
    private static HttpClient Host(byte[] manifest, byte[] package)
    {
        // The host is never resolved, because Served answers every request; only "/manifest.json"
        // has to match its key.
        Environment.SetEnvironmentVariable("ROCAT_MANIFEST_URL", "http://rocat.test/manifest.json");
        return new HttpClient(new Served(new() { ["/manifest.json"] = manifest, ["/rocat.zip"] = package }));
    }

    private static void PlaceDaemon()
    {
        AppPaths.EnsureRootExists();
        // Overwriting lets every test place the daemon again, whatever earlier tests left there.
        File.Copy(Path.Combine(Stubs, "rocatd.exe"), AppPaths.DaemonExe, overwrite: true);
    }

    private static string WriteCarolineBookmarks()
    {
        Directory.CreateDirectory(Path.Combine(Caroline, "Default"));
        var path = Path.Combine(Caroline, "Default", "Bookmarks");
        File.WriteAllText(path, "{}");
        return path;
    }

    /// <summary>
    /// Returns null for a missing key or value, which the uninstall test uses to assert removal.
    /// </summary>
    private static object Value(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, then asserts once more, so a timeout
        // fails the test.
        for (var i = 0; i < 100 && !done(); i++)
            await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>The download host: answers each path it holds with its bytes, anything else with 404.</summary>
    private sealed class Served(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Only the URI's AbsolutePath is looked up, so host and query never affect the answer.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
