/*
 * Derives every install location from one base folder under the user's local application data, so
 * the other installer code resolves the same client, daemon, data, download and setup paths. Only
 * the base is computed once; each other path is rebuilt from it on every read.
 */
namespace RocatInstaller;

using System.IO;

/// <summary>The directory layout of a RoCat install.</summary>
/// <remarks>
/// <c>%LOCALAPPDATA%\RoCat\App\chrome.exe</c>, <c>\User Data</c>, <c>\rocatd</c>; the downloaded ZIP
/// (<c>rocat-download.zip</c>) and <c>RocatSetup.exe</c> live in the base folder.
/// </remarks>
internal static class AppPaths
{
    public static string Base { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoCat");

    /// <summary>The client directory (<c>chrome.exe</c>, <c>rocatd.exe</c>, …).</summary>
    public static string Root => Path.Combine(Base, "App");

    public static string UserData => Path.Combine(Base, "User Data");

    public static string DaemonData => Path.Combine(Base, "rocatd");

    public static string ClientExe => Path.Combine(Root, "chrome.exe");

    public static string DaemonExe => Path.Combine(Root, "rocatd.exe");

    public static string DownloadZipPath => Path.Combine(Base, "rocat-download.zip");

    public static string SetupExe => Path.Combine(Base, "RocatSetup.exe");

    /// <summary>
    /// CreateDirectory also creates the base folder if it is absent, and does nothing when both
    /// already exist.
    /// </summary>
    public static void EnsureRootExists() => Directory.CreateDirectory(Root);
}
