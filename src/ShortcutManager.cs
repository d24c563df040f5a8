/*
 * The RoCat shortcuts: RoCat.lnk in the user's Start menu Programs folder and on the Desktop.
 */
using System.IO;

namespace RocatInstaller;

internal static class ShortcutManager
{
    /// <summary>Deletes whichever of the shortcuts is present.</summary>
    public static void RemoveShortcuts()
    {
        foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
        {
            var link = Path.Combine(Environment.GetFolderPath(folder), "RoCat.lnk");
            if (File.Exists(link))
                File.Delete(link);
        }
    }
}
