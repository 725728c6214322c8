/*
 * Calls the bundled native core through Native as the start does: the public links of
 * launcher.json come back in order, from the library that NativeCore unpacked under the
 * user's local application data, and a config without links is refused.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace KorhanLauncher;

public sealed class NativeTests
{
    [Fact]
    public void PublicLinksReturnsTheConfigLinksFromTheUnpackedCore()
    {
        string config = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"));

        JsonElement links = Native.Read(Native.k2_public_links(config));

        static (string?, string?) Link(JsonElement link) =>
            (link.GetProperty("id").GetString(), link.GetProperty("url").GetString());
        Assert.Equal(JsonDocument.Parse(config).RootElement.GetProperty("links").EnumerateArray().Select(Link),
            links.EnumerateArray().Select(Link));
        Assert.Equal(4, links.GetArrayLength());
        using var resource = typeof(NativeCore).Assembly.GetManifestResourceStream("korhan_secure_core.dll")!;
        string digest = Convert.ToHexString(SHA256.HashData(resource));
        string unpacked = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Korhan2", "Native", digest, "korhan_secure_core.dll");
        Assert.Equal(digest, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(unpacked))));
    }

    [Fact]
    public void PublicLinksWithoutLinksThrowsConfigInvalid()
    {
        var error = Assert.Throws<IOException>(() => Native.Read(Native.k2_public_links("{\"name\":\"Korhan2\"}")));
        Assert.Equal("CONFIG_INVALID", error.Message);
    }
}
