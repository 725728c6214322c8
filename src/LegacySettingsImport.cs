/*
 * Copies the most recently modified display config found among the given folders into the player
 * folder as korhan2.cfg, but only when korhan2.cfg does not exist yet. Candidates are top-level
 * .cfg files in plain folders, between 1 byte and 64 KiB in size, whose two-token lines include
 * the WIDTH, HEIGHT, BPP and FREQUENCY keys. The chosen file is copied to a unique temporary name
 * and then moved into place.
 */
using System.IO;
using System.Linq;

namespace KorhanLauncher;

internal static class LegacySettingsImport
{
    internal static void Import(string player, IEnumerable<string> folders)
    {
        string target = Path.Combine(player, "korhan2.cfg");
        if (File.Exists(target))
            return;
        string? selected = null;
        // The player folder is always scanned as well, and Distinct drops case-insensitive repeats
        // so that no folder is read twice.
        foreach (string folder in folders.Append(player).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                continue;
            foreach (string path in Directory.EnumerateFiles(folder, "*.cfg", SearchOption.TopDirectoryOnly))
            {
                FileInfo info = new(path);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length == 0 || info.Length > 65536)
                    continue;
                var keys = File.ReadLines(path)
                    .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                    .Where(parts => parts.Length == 2)
                    .Select(parts => parts[0])
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (!new[] { "WIDTH", "HEIGHT", "BPP", "FREQUENCY" }.All(keys.Contains))
                    continue;
                if (selected is null || info.LastWriteTimeUtc > File.GetLastWriteTimeUtc(selected))
                    selected = path;
            }
        }
        if (selected is null)
            return;
        string copy = target + ".import-" + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(selected, copy, false);
            // The move does not overwrite: if korhan2.cfg appeared after the check at the top,
            // this throws and the finally removes the temporary copy.
            File.Move(copy, target, false);
        }
        finally
        {
            if (File.Exists(copy))
                File.Delete(copy);
        }
    }
}
