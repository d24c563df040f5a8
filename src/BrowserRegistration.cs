/*
 * Writes and removes the per-user registry entries that let Windows offer the client as a browser
 * and as an opener for HTML, PDF, video and torrent files and magnet links. Register first writes
 * the ProgIds, then the client key whose Capabilities maps each extension or scheme to a ProgId,
 * then points RegisteredApplications at those Capabilities, adds Open-with suggestions and a GPU
 * preference, and finally tells the shell to flush its association cache. Unregister deletes the
 * same keys and values. Both take the executable path from AppPaths, so it must be unchanged
 * between the two calls for the GPU value to be found again.
 */
namespace RocatInstaller;

using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

using Microsoft.Win32;

/// <summary>
/// Browser registration — in the current user's hive only, nothing elevated: the RoCat* ProgIds
/// (HTML, PDF, video, .torrent and the magnet: scheme), the Software\Clients\StartMenuInternet\RoCat
/// Capabilities node, RegisteredApplications, the OpenWithProgids suggestions, and the DirectX
/// high-performance-GPU preference. Everything reads the paths from <see cref="AppPaths"/>.
/// </summary>
internal static class BrowserRegistration
{
    private const string AppName = "RoCat";
    /// <summary>
    /// These ProgId names link the Classes keys, the Capabilities maps and the OpenWithProgids
    /// values.
    /// </summary>
    private const string HtmlProgId = "RoCatHTM";
    private const string PdfProgId = "RoCatPDF";
    private const string VideoProgId = "RoCatVideo";
    private const string TorrentProgId = "RoCatTorrent";
    private const string MagnetProgId = "RoCatMagnet";
    /// <summary>
    /// Register points RegisteredApplications at this path plus \Capabilities.
    /// </summary>
    private const string ClientKey = @"Software\Clients\StartMenuInternet\RoCat";
    private const string Description = "RoCat, the Tunnel Cat browser";
    private const string Company = "Northwind Labs, Inc.";

    /// <summary>
    /// Each extension here gets a Capabilities file association and an OpenWithProgids entry, and
    /// Unregister walks the same array to remove them.
    /// </summary>
    private static readonly string[] HtmlExtensions = [".htm", ".html", ".shtml", ".svg", ".webp", ".xht", ".xhtml"];
    /// <summary>
    /// Schemes mapped to the HTML ProgId under URLAssociations; magnet is mapped separately to its
    /// own ProgId.
    /// </summary>
    private static readonly string[] Protocols = ["http", "https", "ftp"];
    private static readonly string[] VideoExtensions = [
        ".mkv", ".mp4", ".m4v", ".mov", ".avi", ".webm", ".wmv", ".flv", ".mpg", ".mpeg",
        ".ts", ".m2ts", ".mts", ".ogv", ".3gp", ".vob", ".divx", ".asf",
    ];
    private const string TorrentExtension = ".torrent";

    // The per-executable GPU preference key.
    private const string GpuPreferencesKey = @"Software\Microsoft\DirectX\UserGpuPreferences";

    /// <summary>The taskbar identity the client uses for itself, per Windows user: "RoCat." plus the
    /// base-32 MD5 of the user's SID.</summary>
    public static string AppUserModelId
    {
        get
        {
            // With no user SID the hash is taken of an empty string, so an id is still produced
            // instead of an exception.
            var sid = WindowsIdentity.GetCurrent().User?.Value ?? "";
            var md5 = MD5.HashData(Encoding.ASCII.GetBytes(sid));
            // MD5 yields 16 bytes, 128 bits; Base32 emits 25 full five-bit characters plus one
            // padded one, so the id is "RoCat." followed by 26 characters, identical on every call
            // for the same user.
            return "RoCat." + Base32(md5);
        }
    }

    public static void Register()
    {
        var exe = AppPaths.ClientExe;                       // <%LOCALAPPDATA%>\RoCat\App\chrome.exe
        // Path,index form: the first icon resource inside the executable.
        var icon = $"\"{exe}\",0";

        // Windows replaces %1 with the opened file path or URL; the quotes keep an executable path
        // containing spaces as one token.
        var command = $"\"{exe}\" --single-argument %1";
        var aumid = AppUserModelId;

        // Shared open-command handler for the RoCat* ProgIds:
        //   "<exe>" --single-argument %1
        void WriteOpenCommand(string progId, string displayName)
        {
            // CreateSubKey opens the key when it already exists, so running Register again
            // overwrites the same values instead of failing.
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId);
            k.SetValue("", displayName);
            // AppUserModelID for this file type's window — the same the client sets for itself, so the
            // taskbar groups it with the client.
            k.SetValue("AppUserModelId", aumid);
            using var app = k.CreateSubKey("Application");
            app.SetValue("ApplicationName", AppName);
            app.SetValue("ApplicationIcon", icon);
            app.SetValue("ApplicationCompany", Company);
            app.SetValue("ApplicationDescription", Description);
            app.SetValue("AppUserModelId", aumid);
            using var ic = k.CreateSubKey("DefaultIcon");
            ic.SetValue("", icon);
            using var cmd = k.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", command);
        }

        // ProgIds for the URL/file association, each with its type icon.
        foreach (var (progId, displayName) in new[]
        {
            (HtmlProgId, "RoCat HTML Document"),
            (PdfProgId, "RoCat PDF Document"),
            (VideoProgId, "RoCat Video"),
            (TorrentProgId, "RoCat Torrent File"),
        })
        {
            WriteOpenCommand(progId, displayName);
        }

        // RoCatMagnet — the ProgId for magnet: URLs.
        using (var magnetProg = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + MagnetProgId))
        {
            // Written by hand instead of through WriteOpenCommand because a URL scheme handler
            // needs the empty "URL Protocol" value; the subkeys below repeat the helper's layout,
            // so a change there has to be copied here.
            magnetProg.SetValue("", "URL:Magnet link");
            magnetProg.SetValue("URL Protocol", "");
            magnetProg.SetValue("AppUserModelId", aumid);
            using var app = magnetProg.CreateSubKey("Application");
            app.SetValue("ApplicationName", AppName);
            app.SetValue("ApplicationIcon", icon);
            app.SetValue("ApplicationCompany", Company);
            app.SetValue("ApplicationDescription", Description);
            app.SetValue("AppUserModelId", aumid);
            using var ic = magnetProg.CreateSubKey("DefaultIcon");
            ic.SetValue("", icon);
            using var cmd = magnetProg.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", command);
        }

        // Client root: Software\Clients\StartMenuInternet\RoCat — so "RoCat" appears in
        // Settings ▸ Default apps.
        using (var client = Registry.CurrentUser.CreateSubKey(ClientKey))
        {
            client.SetValue("", AppName);

            using (var ic = client.CreateSubKey("DefaultIcon"))
            {
                ic.SetValue("", icon);
            }

            using (var cmd = client.CreateSubKey(@"shell\open\command"))
            {
                // The Default apps entry starts the client with no argument, unlike the ProgId
                // commands that pass %1.
                cmd.SetValue("", $"\"{exe}\"");
            }

            using (var caps = client.CreateSubKey("Capabilities"))
            {
                caps.SetValue("ApplicationName", AppName);
                caps.SetValue("ApplicationIcon", icon);
                caps.SetValue("ApplicationDescription", Description);

                using (var startMenu = caps.CreateSubKey("Startmenu"))
                {
                    startMenu.SetValue("StartMenuInternet", AppName);
                }

                // Each ProgId named here was written above; an association naming a ProgId without
                // a Classes key would point at nothing.
                using (var fa = caps.CreateSubKey("FileAssociations"))
                {
                    foreach (var ext in HtmlExtensions)
                    {
                        fa.SetValue(ext, HtmlProgId);
                    }

                    fa.SetValue(".pdf", PdfProgId);

                    foreach (var ext in VideoExtensions)
                    {
                        fa.SetValue(ext, VideoProgId);
                    }

                    fa.SetValue(TorrentExtension, TorrentProgId);
                }

                using (var ua = caps.CreateSubKey("URLAssociations"))
                {
                    foreach (var protocol in Protocols)
                    {
                        ua.SetValue(protocol, HtmlProgId);
                    }

                    // Magnet gets its own ProgId so its key can carry the URL Protocol marker.
                    ua.SetValue("magnet", MagnetProgId);
                }
            }
        }

        // RegisteredApplications → points at the Capabilities key above.
        using (var reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
        {
            // The data is the Capabilities key path relative to the current-user hive.
            reg.SetValue(AppName, ClientKey + @"\Capabilities");
        }

        // OpenWithProgids — suggestions in the "Open with…" dialogs.
        foreach (var ext in HtmlExtensions)
        {
            using var owp = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ext + @"\OpenWithProgids");
            // An OpenWithProgids entry is just a value named after the ProgId with empty data of
            // kind None; only the name matters.
            owp.SetValue(HtmlProgId, System.Array.Empty<byte>(), RegistryValueKind.None);
        }

        using (var owp = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
        {
            owp.SetValue(PdfProgId, System.Array.Empty<byte>(), RegistryValueKind.None);
        }

        foreach (var ext in VideoExtensions)
        {
            using var owp = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ext + @"\OpenWithProgids");
            owp.SetValue(VideoProgId, System.Array.Empty<byte>(), RegistryValueKind.None);
        }

        using (var owp = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + TorrentExtension + @"\OpenWithProgids"))
        {
            owp.SetValue(TorrentProgId, System.Array.Empty<byte>(), RegistryValueKind.None);
        }

        // Run the client with the high-performance GPU — a "GpuPreference=2;" value under
        // UserGpuPreferences.
        SetHighPerformanceGpu(exe);

        // Sent after every key is written so the shell reloads the finished set.
        NotifyAssociationsChanged();
        Logger.Log($"BrowserRegistration: registered {exe} (AUMID {aumid})");
    }

    private static void SetHighPerformanceGpu(string exe)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GpuPreferencesKey);
            // The value name is the full executable path, which is how Unregister later finds it.
            key.SetValue(exe, "GpuPreference=2;", RegistryValueKind.String);
            Logger.Log($"BrowserRegistration: high-performance GPU preference set for {exe}");
        }
        catch (Exception ex)   // cosmetic; never blocks setup
        {
            Logger.Log($"BrowserRegistration: GPU preference not set: {ex.Message}");
        }
    }

    /// <summary>Complete uninstall: delete RoCat's own ProgIds, its client key, its
    /// RegisteredApplications value, the per-extension OpenWithProgids values and the GPU
    /// preference.</summary>
    public static void Unregister()
    {
        // Everything sits in one try: the first failing step skips all later deletions and the
        // shell notification, and the error is only logged, so callers cannot tell a partial
        // uninstall from a full one.
        try
        {
            // With throwOnMissingSubKey false, repeating the uninstall, or running it after a
            // partial install, passes over keys already gone.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + HtmlProgId, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + PdfProgId, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + VideoProgId, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + TorrentProgId, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + MagnetProgId, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(ClientKey, throwOnMissingSubKey: false);

            // OpenSubKey returns null for an absent key, hence the null-conditional calls; unlike
            // Register, nothing gets created here.
            using (var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", writable: true))
            {
                reg?.DeleteValue(AppName, throwOnMissingValue: false);
            }

            // Both the HTML and PDF values are removed from each of these extensions; deleting an
            // absent value is ignored, so the wider sweep costs nothing.
            foreach (var ext in HtmlExtensions.Append(".pdf"))
            {
                using var owp = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ext + @"\OpenWithProgids", writable: true);
                owp?.DeleteValue(HtmlProgId, throwOnMissingValue: false);
                owp?.DeleteValue(PdfProgId, throwOnMissingValue: false);
            }

            // Same pattern for the video and torrent ProgIds.
            foreach (var ext in VideoExtensions.Append(TorrentExtension))
            {
                using var owp = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ext + @"\OpenWithProgids", writable: true);
                owp?.DeleteValue(VideoProgId, throwOnMissingValue: false);
                owp?.DeleteValue(TorrentProgId, throwOnMissingValue: false);
            }

            using (var gpu = Registry.CurrentUser.OpenSubKey(GpuPreferencesKey, writable: true))
            {
                // Matches the value name SetHighPerformanceGpu wrote, as long as
                // AppPaths.ClientExe resolves to the same path.
                gpu?.DeleteValue(AppPaths.ClientExe, throwOnMissingValue: false);
            }

            NotifyAssociationsChanged();
        }
        catch (Exception ex)   // best effort
        {
            Logger.Log($"BrowserRegistration.Unregister: {ex.Message}");
        }
    }

    /// <summary>RFC 4648 base-32 without padding.</summary>
    private static string Base32(byte[] data)
    {
        // buffer keeps unread bits at its low end and bits counts them; each byte adds 8 bits and
        // each complete group of 5 is emitted from the top.
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;

        foreach (var b in data)
        {
            // Older bits shift off the top of the int, but only the low bits counted by bits are
            // ever read, and bits never exceeds 12, so nothing needed is lost.
            buffer = (buffer << 8) | b;
            bits += 8;

            while (bits >= 5)
            {
                sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        // One to four leftover bits are left-aligned and zero-filled into a last character; a
        // single 0xFF byte gives 11111 then 111 padded to 11100, that is "74".
        if (bits > 0)
        {
            sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[(buffer << (5 - bits)) & 31]);
        }

        return sb.ToString();
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    private static void NotifyAssociationsChanged()
    {
        const int flushAssociationMaps = 0x08000000;

        // The association-changed event carries no items, so both item pointers are zero.
        SHChangeNotify(flushAssociationMaps, 0, nint.Zero, nint.Zero);
    }
}
