/*
 * Launches the installed daemon with a prefetch flag and its data directory. It relays the
 * daemon's stdout progress to the caller's callback, then waits for the process to exit. Any
 * failure to start or run it is only logged.
 */
using System.Diagnostics;

namespace RocatInstaller;

/// <summary>
/// Runs the daemon's prefetch step (`rocatd --prefetch-ferret`, reporting
/// progress on its stdout), so the first build does not wait for the downloads.
/// Best-effort: whatever the daemon still lacks is fetched on demand later anyway.
/// </summary>
internal static class PrefetchFerret
{
    public static void Run(Action<int, string> progress)
    {
        try
        {
            var psi = new ProcessStartInfo(AppPaths.DaemonExe)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WorkingDirectory = AppPaths.Root
            };
            // ArgumentList quotes each argument itself, so a data directory with spaces reaches
            // the daemon as one argument.
            psi.ArgumentList.Add("--prefetch-ferret");
            psi.ArgumentList.Add("--data-dir");
            psi.ArgumentList.Add(AppPaths.DaemonData);
            using var process = Process.Start(psi);
            // A null process returns without any log line.
            if (process is null)
                return;
            // Stdout is consumed before WaitForExit. If the redirected pipe filled up unread, the
            // daemon would block and the wait would never end.
            ProgressLines.Read(process, progress);
            process.WaitForExit();
            // A non-zero exit code is only logged and not treated as an error.
            Logger.Log($"PrefetchFerret: exit={process.ExitCode}");
        }
        catch (Exception ex)
        {
            Logger.Log("PrefetchFerret: " + ex.Message + " (the daemon fetches it itself)");
        }
    }
}
