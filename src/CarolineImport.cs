/*
 * Runs the daemon as a child process to move a standalone browser's data into the daemon data
 * folder, and turns its output and exit code into an Outcome. Progress goes to the optional
 * callback while the output is read; only the last non-empty line is parsed as a JSON report.
 * Message picks its text from the exit code alone, not from the parsed flags.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RocatInstaller;

/// <summary>
/// Moving the data of a standalone Caroline into RoCat: the work happens in rocatd —
/// <c>rocatd --import-caroline --data-dir &lt;the rocatd data folder&gt;</c> — which reports on its
/// last output line whether data was found, imported and the old browser removed.
/// </summary>
internal static class CarolineImport
{
    /// <summary>The outcome of one <c>rocatd --import-caroline</c> run.</summary>
    /// <param name="ExitCode">0 success or no data · 2 imported but the old browser could not be
    /// removed completely · anything else the import failed.</param>
    public sealed record Outcome(int ExitCode, bool Found, bool Imported, bool Removed, string Error);

    public static Outcome Run(Action<int, string> progress = null)
    {
        var psi = new ProcessStartInfo(AppPaths.DaemonExe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            WorkingDirectory = AppPaths.Root,
        };
        // ArgumentList quotes each element separately, so a data folder containing spaces reaches
        // the daemon as one argument.
        psi.ArgumentList.Add("--import-caroline");
        psi.ArgumentList.Add("--data-dir");
        psi.ArgumentList.Add(AppPaths.DaemonData);
        Logger.Log($"CarolineImport: {AppPaths.DaemonExe} --import-caroline --data-dir {AppPaths.DaemonData}");

        // Neither a null nor an exception from Process.Start is caught here, so a daemon that
        // cannot start reaches the caller instead of producing an Outcome.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("rocatd did not start");
        var payload = ProgressLines.Read(p, progress);
        // Waiting only after the output is drained keeps the child from blocking on a full pipe
        // while this process waits for it to exit.
        p.WaitForExit();

        // The result is the last non-empty line: a one-line JSON report (reading the stream first,
        // then waiting).
        var last = payload.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "{}";
        bool found = false, imported = false, removed = false;
        string error = null;

        try
        {
            using var doc = JsonDocument.Parse(last);
            var root = doc.RootElement;
            found = root.TryGetProperty("found", out var f) && f.GetBoolean();
            imported = root.TryGetProperty("imported", out var i) && i.GetBoolean();
            removed = root.TryGetProperty("removed", out var r) && r.GetBoolean();
            if (root.TryGetProperty("error", out var e))
            {
                error = e.GetString();
            }
        }
        catch (JsonException ex)
        {
            // A last line that is not JSON leaves all three flags false.
            error = $"unreadable answer of rocatd ({ex.Message})";
        }

        // A reported error wins over the generic text; exit 1 with no error field gives "rocatd
        // exited with code 1".
        if (p.ExitCode != 0 && string.IsNullOrEmpty(error))
        {
            error = $"rocatd exited with code {p.ExitCode}";
        }

        Logger.Log($"CarolineImport: exit={p.ExitCode} found={found} imported={imported} removed={removed} error={error}");
        // An empty error string becomes null, so callers only need to test Error for null.
        return new Outcome(p.ExitCode, found, imported, removed, string.IsNullOrEmpty(error) ? null : error);
    }

    /// <summary>The single user-facing sentence for a given outcome, or null when there is nothing
    /// to show.</summary>
    public static string Message(Outcome o) => o.ExitCode switch
    {
        0 => null,   // success (nothing to show)
        2 => "Caroline's data is now in RoCat, but the standalone Caroline could not be removed completely. "
             + "The next run of RoCat Setup finishes the removal."
             + $"\n\nReason: {o.Error}",
        _ => "Caroline could not be moved into RoCat. The standalone Caroline is left as she was (nothing was "
             + "removed); the next run of RoCat Setup tries again.\n\n"
             + $"Reason: {o.Error}",
    };
}
