/*
 * Manages the processes, registry entry and files of a per-user install. Before extraction, it
 * stops leftover installer copies and any app process whose executable lies under the install
 * root. It can also wait for the process that launched the installer. After install,
 * RegisterUninstall writes the Installed-apps record, whose UninstallString points at the
 * setup.exe that KeepSetupCopy places in the install directory. Uninstall reverses this. It stops
 * processes first so their files are unlocked, then deletes shortcuts, registration, record and
 * folders, and leaves a detached cmd to delete the running setup.exe.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace RocatInstaller;

internal static class Installation
{
    /// <summary>The uninstall record Settings -> Installed apps reads.</summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RoCat";

    /// <summary>
    /// Kills any other installer still running. A previous install can orphan one
    /// while it holds setup.exe open; the new copy is then ripped out from
    /// under it and Windows shows "cannot access the file" in both windows.
    /// </summary>
    public static void StopOtherInstallerInstances()
    {
        var me = Environment.ProcessId;
        // Matching is by this executable's process name, so any same-named process other than this
        // one is killed with its tree. Failures such as a process that already exited are logged
        // and skipped.
        foreach (var p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
        {
            if (p.Id == me)
                continue;
            try
            {
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5_000);
            }
            catch (Exception ex)
            {
                Logger.Log($"StopOtherInstallerInstances: pid={p.Id}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Kills every process running our own files. A previous install can leave one
    /// behind, and extraction cannot replace files that are open. A process is
    /// matched by its file living under our install directory, never by name alone,
    /// which a regular Chrome instance shares.
    /// </summary>
    public static void StopRunningApp()
    {
        // The trailing separator keeps a sibling folder from matching. For example, a root of
        // ...\RoCat\ does not match ...\RoCatOld\chrome.exe.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppPaths.Root)) + Path.DirectorySeparatorChar;
        // If the installer is started from the current installation (the uninstall
        // entry runs a copy of setup.exe from there), that copy is a process living
        // inside our root: killing it with its tree kills the uninstaller itself,
        // before it has reached the scheduled self-delete. So the installer's own
        // ancestor chain is left standing.
        var ancestors = AncestorsOfSelf();
        // Scans repeat until one finds no matching process or 30 seconds pass. A process that is
        // killed and then relaunched, or is slow to die, is picked up again on the next scan.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var running = new List<(string Name, Process Proc)>();
            foreach (var name in AppProcesses)
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        var file = p.MainModule?.FileName;
                        // A process whose module path cannot be read lands in the catch. It is
                        // never added, so it cannot keep the loop running.
                        if (file is null || !file.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            p.Dispose();
                            continue;
                        }
                        running.Add((name, p));
                    }
                    catch (Exception ex)
                    {
                        // MainModule needs privileges over processes of another
                        // user or a higher integrity level; never the case for
                        // an app this launcher started.
                        Logger.Log($"StopRunningApp: {name} pid={p.Id}: {ex.Message}");
                        p.Dispose();
                    }
                }

            // Kills run in parallel, so up to 8 seconds of waiting per process overlap instead of
            // adding up.
            Parallel.ForEach(running, v =>
            {
                try
                {
                    Logger.Log($"StopRunningApp: stopping {v.Name} pid={v.Proc.Id}");
                    // For a process in this installer's own ancestor chain, only that process is
                    // killed and not its tree, because its tree would include this installer.
                    v.Proc.Kill(entireProcessTree: !ancestors.Contains(v.Proc.Id));
                    v.Proc.WaitForExit(8_000);
                }
                catch (Exception ex)
                {
                    Logger.Log($"StopRunningApp: {v.Name} pid={v.Proc.Id}: {ex.Message}");
                }
            });
            foreach (var v in running)
                v.Proc.Dispose();

            // The loop ends only after a scan that found nothing to stop.
            if (running.Count == 0 || DateTime.UtcNow > deadline)
                break;
            // A just-killed process can take a moment to release its file handles.
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Waits until the process the installer was launched from has exited, so
    /// extraction does not start while the application is still writing its own
    /// files. Gives up waiting after the timeout.
    /// </summary>
    public static void WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // When the timeout elapses this only logs. The process is left running and the method
            // returns either way.
            if (!p.WaitForExit(timeout))
                Logger.Log($"WaitForExit: pid {pid} still running, stopping it");
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
        catch (Exception ex)
        {
            Logger.Log($"WaitForExit: pid {pid}: {ex.Message}");
        }
    }

    /// <summary>
    /// The field order and types follow the native Toolhelp PROCESSENTRY32W layout. The default
    /// heap id is pointer-sized, so it is nint. szExeFile is a fixed 260-character buffer.
    /// Sequential Unicode layout is required for the W entry points to fill it correctly.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct PROCESSENTRY32
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    private const uint TH32CS_SNAPPROCESS = 0x2;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool Process32First(nint hSnapshot, ref PROCESSENTRY32 lppe);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool Process32Next(nint hSnapshot, ref PROCESSENTRY32 lppe);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>Pids of every process this one was spawned by.</summary>
    private static HashSet<int> AncestorsOfSelf()
    {
        var parentOf = new Dictionary<int, int>();
        // With a flags value of TH32CS_SNAPPROCESS, the snapshot covers all processes and the
        // process-id argument is ignored. A zero or -1 handle means failure. Then the set comes
        // back empty and every matched process in StopRunningApp is killed with its tree.
        var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snap == nint.Zero || snap == new nint(-1))
            return new HashSet<int>();
        try
        {
            // The Toolhelp API rejects the entry unless dwSize is set to the structure size before
            // the first call.
            var entry = new PROCESSENTRY32 { dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<PROCESSENTRY32>() };
            if (Process32First(snap, ref entry))
            {
                do
                {
                    // Keyed by pid, so a later entry with the same pid overwrites an earlier one.
                    parentOf[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
                }
                while (Process32Next(snap, ref entry));
            }
        }
        finally
        {
            CloseHandle(snap);
        }

        var result = new HashSet<int>();
        // The walk climbs parent links from this process until it reaches a pid with no entry or a
        // parent of 0. Pid reuse can make a parent link point back into the chain. The Add check
        // stops that cycle on the first repeated pid.
        for (var pid = Environment.ProcessId; parentOf.TryGetValue(pid, out var parent) && parent != 0;)
        {
            if (!result.Add(parent))
                break;
            pid = parent;
        }
        return result;
    }

    /// <summary>Processes started out of the installation; matched by name and path.</summary>
    private static readonly string[] AppProcesses = ["chrome", "rocatd", "telemost-joiner"];

    /// <summary>
    /// Adds the "Installed apps" entry (per-user; no admin needed).
    /// </summary>
    public static void RegisterUninstall(string version)
    {
        // CreateSubKey opens the key if it exists, so a reinstall overwrites the same values
        // instead of adding a second entry.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", "RoCat");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "Sample Vendor Ltd.");
        key.SetValue("DisplayIcon", AppPaths.ClientExe);
        key.SetValue("InstallLocation", AppPaths.Root);
        // The path is quoted because the install root can contain spaces. Windows runs this exact
        // command line, which makes the setup.exe copy under the root the uninstaller.
        key.SetValue("UninstallString", $"\"{AppPaths.SetupExe}\" --uninstall");
        // DWORD 1 for NoModify and NoRepair hides the Modify and Repair actions in Installed apps.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Leaves the current installer in the install dir as setup.exe, the copy the
    /// uninstall record points at, so the app can be removed later.
    /// </summary>
    public static void KeepSetupCopy()
    {
        var self = Environment.ProcessPath;
        // When the installer is already running as the installed setup.exe, copying would target
        // its own open image, so nothing is done.
        if (self is null || string.Equals(Path.GetFullPath(self), Path.GetFullPath(AppPaths.SetupExe),
                StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            // The previous copy may be read-only or still locked by an uninstall
            // in progress; a denied overwrite must not abort the install, so the
            // old copy is moved aside and re-copied from our own image instead.
            if (File.Exists(AppPaths.SetupExe))
                File.SetAttributes(AppPaths.SetupExe, FileAttributes.Normal);
            File.Copy(self, AppPaths.SetupExe, overwrite: true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            Logger.Log($"KeepSetupCopy: overwrite failed ({ex.Message}), moving the old copy aside");
            // Renaming frees the setup.exe name so the fresh copy can be written. Errors from this
            // fallback path are not caught and reach the caller.
            var stale = AppPaths.SetupExe + ".old";
            if (File.Exists(stale))
            {
                try
                {
                    File.SetAttributes(stale, FileAttributes.Normal);
                    File.Delete(stale);
                }
                catch
                {
                    // still open; the next install replaces it again
                }
            }
            File.Move(AppPaths.SetupExe, stale, overwrite: true);
            File.Copy(self, AppPaths.SetupExe, overwrite: true);
        }
        // The original may be flagged read-only; never ship that flag with the
        // installed copy.
        File.SetAttributes(AppPaths.SetupExe, FileAttributes.Normal);
    }

    /// <summary>
    /// Removes the installation: stops the processes, drops the shortcuts, the
    /// browser registration, the uninstall record and the installed files.
    /// Schedules its own deletion after the process exits.
    /// </summary>
    public static void Uninstall(bool purgeUserData)
    {
        // Processes go first. Any file still open would make the directory deletes below fail
        // partway.
        StopRunningApp();
        ShortcutManager.RemoveShortcuts();
        BrowserRegistration.Unregister();
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        // TryDelete only logs failures, so a partially locked tree still lets the rest of the
        // uninstall proceed.
        TryDelete(AppPaths.Root);
        if (purgeUserData)
        {
            // User data is removed only on request.
            TryDelete(AppPaths.UserData);
            TryDelete(AppPaths.DaemonData);
        }

        // This very executable lives in the tree just deleted. Removing it now
        // would not work, so a detached cmd removes it (and the then-empty Base
        // folder) a couple of seconds later.
        try
        {
            // Three pings to localhost are spaced about a second apart, giving this process
            // roughly two seconds to exit. The del then removes setup.exe. rmdir has no /s, so it
            // removes Base only if it is empty by then.
            var script = $"/c ping -n 3 127.0.0.1 >nul & del /f /q \"{AppPaths.SetupExe}\" & rmdir \"{AppPaths.Base}\"";
            Process.Start(new ProcessStartInfo("cmd.exe", script) { CreateNoWindow = true, UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Logger.Log("Uninstall: self-delete not scheduled: " + ex.Message);
        }
        Logger.Log($"Uninstall done (purgeUserData={purgeUserData})");
    }

    private static void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex)
        {
            Logger.Log("TryDelete " + dir + ": " + ex.Message);
        }
    }
}
