/*
 * Extracts the embedded core DLL, writes it to a per-user folder named after its SHA-256 hash,
 * checks the file on disk against the embedded bytes and loads it once. Native's import resolver
 * calls Load, and the lock plus the cached handle make repeated or concurrent calls return the
 * same module. The verified file stays open with read-only sharing, so it cannot be rewritten
 * while the module is loaded.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace KorhanLauncher;

internal static class NativeCore
{
    private static readonly object Gate = new();
    private static FileStream? guard;
    private static IntPtr loaded;

    /// <summary>
    /// Walks from the full path up to the drive root and rejects any existing component that is a
    /// reparse point, such as a symbolic link or junction.
    /// </summary>
    private static void NoLinks(string path)
    {
        for (string? item = Path.GetFullPath(path); item != null; item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item)) &&
                (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("NATIVE_PATH_INVALID");
    }

    internal static IntPtr Load()
    {
        lock (Gate)
        {
            if (loaded != IntPtr.Zero)
                return loaded;
            using var resource = typeof(NativeCore).Assembly.GetManifestResourceStream("korhan_secure_core.dll")
                ?? throw new IOException("NATIVE_RESOURCE_MISSING");
            using MemoryStream ms = new();
            resource.CopyTo(ms);
            byte[] bytes = ms.ToArray();
            string digest = Convert.ToHexString(SHA256.HashData(bytes));
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Korhan2", "Native", digest);
            // The path is checked both before and after creation, because CreateDirectory also
            // succeeds when the folder already exists, including as a link.
            NoLinks(root); Directory.CreateDirectory(root); NoLinks(root);
            string path = Path.Combine(root, "korhan_secure_core.dll");
            NoLinks(path);
            if (!File.Exists(path))
            {
                string temp = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { output.Write(bytes); output.Flush(true); }
                    // Another process may have moved its own copy into place first. In that case
                    // the existing file is kept and goes through the same verification below.
                    try { File.Move(temp, path); }
                    catch (IOException) when (File.Exists(path)) { }
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            var opened = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (opened.Length != bytes.Length ||
                    !CryptographicOperations.FixedTimeEquals(SHA256.HashData(opened), SHA256.HashData(bytes)))
                    throw new IOException("NATIVE_INTEGRITY_FAILED");
                loaded = NativeLibrary.Load(path, typeof(NativeCore).Assembly,
                    DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32);
                guard = opened;
                return loaded;
            }
            catch { opened.Dispose(); throw; }
        }
    }
}
