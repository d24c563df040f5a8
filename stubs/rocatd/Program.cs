/*
 * Stand-in for rocatd.exe, the RoCat daemon. It does the two jobs the installer starts, writing
 * progress lines ("<percent>% <text>") on stdout:
 *   --import-caroline --data-dir D  copies a standalone Caroline's data folder
 *     (%LOCALAPPDATA%\Caroline), if any, into D\Caroline and removes the old folder. The last line
 *     is the JSON report {found, imported, removed, error}; exit 0 done or nothing found, 2 copied
 *     but not removed, 1 failed.
 *   --prefetch-ferret --data-dir D  writes its cache under D\ferret.
 */
using System.Text.Json.Nodes;

var dataDir = args.SkipWhile(a => a != "--data-dir").Skip(1).FirstOrDefault() ?? ".";
return args.FirstOrDefault() switch
{
    "--import-caroline" => ImportCaroline(dataDir),
    "--prefetch-ferret" => PrefetchFerret(dataDir),
    _ => 1,
};

static int ImportCaroline(string dataDir)
{
    var source = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Caroline");
    if (!Directory.Exists(source))
        return Report(0, found: false, imported: false, removed: false, null);
    try
    {
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        for (var i = 0; i < files.Length; i++)
        {
            var name = Path.GetRelativePath(source, files[i]);
            var target = Path.Combine(dataDir, "Caroline", name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(files[i], target, overwrite: true);
            Console.WriteLine($"{(i + 1) * 100 / files.Length}% {name}");
        }
    }
    catch (Exception ex)
    {
        return Report(1, found: true, imported: false, removed: false, ex.Message);
    }
    try
    {
        Directory.Delete(source, recursive: true);
    }
    catch (Exception ex)
    {
        return Report(2, found: true, imported: true, removed: false, ex.Message);
    }
    return Report(0, found: true, imported: true, removed: true, null);
}

static int Report(int exitCode, bool found, bool imported, bool removed, string? error)
{
    Console.WriteLine(new JsonObject { ["found"] = found, ["imported"] = imported, ["removed"] = removed, ["error"] = error }
        .ToJsonString());
    return exitCode;
}

// The real daemon downloads what its first build needs; this one only lays out its cache.
static int PrefetchFerret(string dataDir)
{
    Console.WriteLine("0% preparing the ferret cache");
    var cache = Directory.CreateDirectory(Path.Combine(dataDir, "ferret"));
    File.WriteAllText(Path.Combine(cache.FullName, "prefetched"), DateTime.UtcNow.ToString("O"));
    Console.WriteLine("100% ferret cache ready");
    return 0;
}
