/*
 * Runs settings recovery as the start does, Recover(installRoot, installRoot/.korhan), on
 * temporary installs: the newest settings file of each name reaches the player folder, a legacy
 * display cfg seeds korhan2.cfg, and an invalid state root or a held update lock stops it.
 */
using Xunit;

namespace KorhanLauncher;

/// <summary>
/// Each test gets a fresh temporary install that Dispose deletes with all its contents, so no files
/// carry over between tests. Write plants a file with a chosen age. Recover passes install/.korhan
/// as the state root, and Client reads results from install/client.
/// </summary>
public sealed class UserSettingsRecoveryTests : IDisposable
{
    private readonly string install = Directory.CreateTempSubdirectory("korhan-install-").FullName;
    /// <summary>
    /// A complete legacy display cfg, with all four lines; partial.cfg in the last test leaves out
    /// BPP.
    /// </summary>
    private const string Display = "WIDTH 1024\nHEIGHT 768\nBPP 32\nFREQUENCY 60\n";

    public void Dispose() => Directory.Delete(install, true);

    private void Write(string relative, string text, int hoursAgo)
    {
        string path = Path.Combine(install, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // The age is set after writing, because writing stamps the current time; hoursAgo 5 makes
        // a file older than one written with 1.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursAgo));
    }

    private void Recover() => UserSettingsRecovery.Recover(install, Path.Combine(install, ".korhan"));

    private string Client(string name) => Path.Combine(install, "client", name);

    [Fact]
    public void RecoverCopiesTheNewestOfEachFileAndImportsTheDisplayCfg()
    {
        Write("loca.cfg", "root loca", 5);
        Write("config.ini", "root config", 5);
        // loca.cfg ages are root 5, release 1 and quarantine 3, so the release copy wins;
        // config.ini ages are root 5, release 3 and quarantine 1, so the quarantine copy wins.
        Write(".korhan/releases/a/loca.cfg", "release loca", 1);
        Write(".korhan/releases/a/config.ini", "release config", 3);
        Write(".korhan/quarantine/b/loca.cfg", "quarantine loca", 3);
        Write(".korhan/quarantine/b/config.ini", "quarantine config", 1);
        Write("channel.inf", "root channel", 5);
        // The copy already in client is 2 hours old, newer than the root's 5, so it stays.
        Write("client/channel.inf", "client channel", 2);
        Write("display.cfg", Display, 4);

        Recover();

        Assert.Equal("release loca", File.ReadAllText(Client("loca.cfg")));
        Assert.Equal("quarantine config", File.ReadAllText(Client("config.ini")));
        Assert.Equal("client channel", File.ReadAllText(Client("channel.inf")));
        Assert.Equal(Display, File.ReadAllText(Client("korhan2.cfg")));
    }

    [Fact]
    public void RecoverRejectsAnotherStateRootAndSkipsWhileAnUpdateHoldsTheLock()
    {
        Write("loca.cfg", "root loca", 1);
        var error = Assert.Throws<IOException>(() => UserSettingsRecovery.Recover(install, Path.Combine(install, "state")));
        Assert.Equal("SETTINGS_ROOT_INVALID", error.Message);

        Directory.CreateDirectory(Path.Combine(install, ".korhan"));
        // FileShare.None holds the lock through the using block, so Recover returns without
        // throwing and creates no client folder.
        using (new FileStream(Path.Combine(install, ".korhan", "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Recover();
        Assert.False(Directory.Exists(Path.Combine(install, "client")));
    }

    [Fact]
    public void LegacyImportKeepsAnExistingKorhan2CfgAndPassesOverIncompleteCfgs()
    {
        Write("display.cfg", Display, 3);
        Write("partial.cfg", "WIDTH 1024\nHEIGHT 768\nFREQUENCY 60\n", 1);
        Recover();
        // display.cfg is imported even though partial.cfg is newer, because partial.cfg is
        // incomplete.
        Assert.Equal(Display, File.ReadAllText(Client("korhan2.cfg")));

        // An existing korhan2.cfg is kept even when a newer complete cfg such as newer.cfg is
        // present.
        Write("client/korhan2.cfg", "kept", 5);
        Write("newer.cfg", Display.Replace("1024", "1920"), 1);
        Recover();
        Assert.Equal("kept", File.ReadAllText(Client("korhan2.cfg")));
    }
}
