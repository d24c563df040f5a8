/*
 * Reads a daemon's stdout to its end. A line of the form "<percent>% <text>" is a progress report
 * and goes to the callback; every line is kept, so the caller can read the final report from the
 * returned output.
 */
using System.Diagnostics;
using System.Text;

namespace RocatInstaller;

internal static class ProgressLines
{
    /// <summary>Returns the whole output, one line per '\n'; the callback may be null.</summary>
    public static string Read(Process process, Action<int, string> progress)
    {
        var output = new StringBuilder();
        while (process.StandardOutput.ReadLine() is { } line)
        {
            output.Append(line).Append('\n');
            var mark = line.IndexOf('%');
            if (mark > 0 && int.TryParse(line.AsSpan(0, mark), out var percent))
                progress?.Invoke(percent, line[(mark + 1)..].Trim());
        }
        return output.ToString();
    }
}
