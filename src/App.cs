/*
 * Starts the launcher. It restricts access to the process, recovers the player's settings from
 * earlier installs, asks the native core for the public links of launcher.json and shows them in
 * the launcher window as a row of icon buttons that open their urls.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace KorhanLauncher;

internal static class App
{
    [STAThread]
    private static void Main()
    {
        ProcessAccess.Restrict();
        string installRoot = AppContext.BaseDirectory;
        UserSettingsRecovery.Recover(installRoot, Path.Combine(installRoot, ".korhan"));
        string config = File.ReadAllText(Path.Combine(installRoot, "launcher.json"));
        StackPanel links = new() { Orientation = Orientation.Horizontal };
        foreach (JsonElement link in Native.Read(Native.k2_public_links(config)).EnumerateArray())
        {
            string url = link.GetProperty("url").GetString()!;
            Button button = new() { Content = SocialLinkIcon.Create(link.GetProperty("id").GetString()!) };
            button.Click += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            links.Children.Add(button);
        }
        new Application().Run(new Window { Title = "Korhan2", Content = links });
    }
}
