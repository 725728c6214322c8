/*
 * Restores the player's client settings files from earlier installs, but only while no update or
 * game run holds the state folder. Recover first checks that the state folder is the .korhan
 * folder of the install, then takes exclusive update and game locks. It gathers the install root
 * and every plain subfolder under releases and quarantine, and lets LegacySettingsImport seed
 * korhan2.cfg. Finally, for each known file name, it copies in the newest candidate that is newer
 * than the current file.
 */
using System.Diagnostics;
using System.IO;

namespace KorhanLauncher;

internal static class UserSettingsRecovery
{
    private static bool PlainFile(string path) =>
        File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    private static bool PlainDirectory(string path) =>
        Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    public static void Recover(string installRoot, string stateRoot)
    {
        installRoot = Path.GetFullPath(installRoot);
        stateRoot = Path.GetFullPath(stateRoot);
        // For example, install root C:\Games\K accepts only C:\Games\K\.korhan as its state root,
        // compared case-insensitively after trailing separators are trimmed.
        if (!string.Equals(Path.TrimEndingDirectorySeparator(stateRoot),
                Path.Combine(Path.TrimEndingDirectorySeparator(installRoot), ".korhan"), StringComparison.OrdinalIgnoreCase) ||
            !PlainDirectory(installRoot))
            throw new IOException("SETTINGS_ROOT_INVALID");
        Directory.CreateDirectory(stateRoot);
        if (!PlainDirectory(stateRoot))
            throw new IOException("SETTINGS_ROOT_INVALID");
        FileStream updateLock;
        // If either lock is already held, by an update or by a running game, recovery is skipped
        // silently instead of failing.
        try { updateLock = new(Path.Combine(stateRoot, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return; }
        using (updateLock)
        {
            FileStream gameLock;
            try { gameLock = new(Path.Combine(stateRoot, "game.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return; }
            using (gameLock)
            {
                string player = ClientLayout.WorkingDirectory(installRoot);
                Directory.CreateDirectory(player);
                if (!PlainDirectory(player))
                    throw new IOException("SETTINGS_ROOT_INVALID");
                // Folder order matters only for ties. A source must be strictly newer than the
                // current pick, so the existing target wins equal timestamps first, then the
                // earlier folders.
                List<string> folders = new() { installRoot };
                foreach (string area in new[] { "releases", "quarantine" })
                {
                    string root = Path.Combine(stateRoot, area);
                    if (!PlainDirectory(root))
                        continue;
                    foreach (string folder in Directory.EnumerateDirectories(root))
                        if (PlainDirectory(folder))
                            folders.Add(folder);
                }
                LegacySettingsImport.Import(player, folders);
                foreach (string name in Names)
                {
                    string target = Path.Combine(player, name);
                    if (File.Exists(target) && !PlainFile(target))
                        throw new IOException("SETTINGS_LINK_REJECTED");
                    // A missing target starts at DateTime.MinValue, so any plain source between 1
                    // byte and 64 KiB qualifies.
                    DateTime selectedTime = PlainFile(target)
                        ? File.GetLastWriteTimeUtc(target)
                        : DateTime.MinValue;
                    string? selected = null;
                    foreach (string folder in folders)
                    {
                        string source = Path.Combine(folder, name);
                        if (!PlainFile(source))
                            continue;
                        FileInfo sourceInfo = new(source);
                        if (sourceInfo.Length == 0 || sourceInfo.Length > 64 * 1024 ||
                            sourceInfo.LastWriteTimeUtc <= selectedTime)
                            continue;
                        selectedTime = sourceInfo.LastWriteTimeUtc;
                        selected = source;
                    }
                    if (selected is null)
                        continue;
                    string temp = target + ".recover-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        File.Copy(selected, temp, false);
                        // Copying to a unique temporary name and then replacing the target changes
                        // it in a single move, so the client never sees a partly written file. The
                        // finally removes the temporary file if either step fails.
                        File.Move(temp, target, true);
                        Trace.WriteLine("Recovered player settings: " + name);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
            }
        }
    }

    private static readonly string[] Names =
    {
        "korhan2.cfg", "loca.cfg", "locale.cfg", "config.ini", "channel.inf",
        "mouse.cfg", "inventory_windows.cfg", "radio.cfg"
    };
}
