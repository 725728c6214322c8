/*
 * Names the folders of an install that the game client uses. The client runs in the player
 * folder, client inside the install root, where its settings files are kept.
 */
using System.IO;

namespace KorhanLauncher;

internal static class ClientLayout
{
    internal static string WorkingDirectory(string installRoot) => Path.Combine(installRoot, "client");
}
