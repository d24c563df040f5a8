/*
 * Appends timestamped lines to RocatInstaller.log in the temp folder and truncates it on the first
 * write of each run. A lock serialises writers from parallel code such as StopRunningApp. Every
 * I/O failure is swallowed, so logging never throws into the installer.
 */
using System.IO;

namespace RocatInstaller;

/// <summary>Diagnostic log written to %TEMP% (RocatInstaller.log).</summary>
internal static class Logger
{
    private static readonly object Lock = new();
    private static string? _logPath;

    /// <summary>
    /// Only read inside the lock in Log, so InitLogFile runs once per process.
    /// </summary>
    private static string LogPath => _logPath ??= InitLogFile();

    private static string InitLogFile()
    {
        // Start a fresh log for each run.
        var path = Path.Combine(Path.GetTempPath(), "RocatInstaller.log");
        try
        {
            File.WriteAllText(path, string.Empty);
        }
        catch
        {
        }
        return path;
    }

    public static void Log(string message)
    {
        // The timestamp is taken before the lock. Lines from parallel callers can therefore appear
        // slightly out of time order.
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
        lock (Lock)
        {
            try
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
