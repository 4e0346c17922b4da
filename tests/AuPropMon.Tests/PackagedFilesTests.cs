/*
 * Checks the build output directory the tests run from. It confirms that the page, its assets and
 * the text files are present, that the page carries its content-security directives and references
 * only files that exist, and that the map and sound files parse. The second test writes a manifest
 * of SHA-256 hashes for the output. It then checks that SelfTest.VerifyPackageIntegrity accepts
 * the manifest and gives a different result once one hash is changed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace AuPropMonFull.Tests;

/// <summary>
/// The files that SelfTest.Run requires beside the program, as the build copies them. SelfTest.Run
/// itself loads WPF types, which do not run here.
/// </summary>
public sealed class PackagedFilesTests
{
    private static readonly string Root = AppContext.BaseDirectory;

    [Fact]
    public void TheBuildOutputHoldsThePageAndItsFiles()
    {
        foreach (var file in new[] { "assets/AuPropMon.ico", "assets/tray-normal.png", "assets/tray-hot.png", "www/index.html", "www/natural-earth-50m.geojson", "www/Alarm.wav", "DOCUMENTATION.txt", "REQUIREMENTS.txt", "TESTING-GUIDE.txt" })
            Assert.True(File.Exists(Path.Combine(Root, file)), file);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Root, "help")));
        Assert.Contains("between 1 and 99,999", File.ReadAllText(Path.Combine(Root, "DOCUMENTATION.txt")));

        var index = File.ReadAllText(Path.Combine(Root, "www", "index.html"));
        foreach (var directive in new[] { "connect-src 'self' https://data.aupropmon.local", "object-src 'none'", "frame-src 'none'", "worker-src 'none'", "media-src 'self'", "form-action 'none'" })
            Assert.Contains(directive, index);
        // The path group stops at a quote, '#', '?' or ':', so a value with a scheme such as
        // https: never matches. A value like "/help/a.html#top" yields "/help/a.html", which is
        // checked with its leading slash removed.
        foreach (Match reference in Regex.Matches(index, @"(?:src|href)\s*=\s*[""'](?<path>[^""'#?:]+)[""'#?]"))
            Assert.True(File.Exists(Path.Combine(Root, "www", reference.Groups["path"].Value.TrimStart('/'))), reference.Value);

        using var map = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "www", "natural-earth-50m.geojson")));
        Assert.Equal("FeatureCollection", map.RootElement.GetProperty("type").GetString());
        Assert.InRange(map.RootElement.GetProperty("features").GetArrayLength(), 1, 500);

        var wav = File.ReadAllBytes(Path.Combine(Root, "www", "Alarm.wav"));
        // RIFF at offset 0 and a data chunk id at 36 hold only for the plain 44-byte header. The
        // chunk size at 40 divided by the byte rate at 28 gives the length in seconds, for example
        // 441,000 / 88,200 = 5 s, which must lie between 0.5 and 60.
        Assert.Equal(("RIFF", "data"), (Encoding.ASCII.GetString(wav, 0, 4), Encoding.ASCII.GetString(wav, 36, 4)));
        Assert.InRange((double)BitConverter.ToInt32(wav, 40) / BitConverter.ToInt32(wav, 28), 0.5, 60);
    }

    [Fact]
    public void ThePackageCheckAcceptsTheListedFilesAndRefusesAChangedOne()
    {
        // As App.Main calls it: a manifest beside the program lists every file outside data/ and
        // logs/, where the other tests write.
        var manifest = Path.Combine(Root, "MANIFEST.sha256");
        // Takes the top-level files plus everything below every subdirectory except data and logs.
        // Each line is the uppercase hex SHA-256, two spaces, then the path relative to the output
        // with forward slashes.
        var lines = Directory.GetFiles(Root)
            .Concat(Directory.GetDirectories(Root).Where(directory => Path.GetFileName(directory) is not ("data" or "logs"))
                .SelectMany(directory => Directory.GetFiles(directory, "*", SearchOption.AllDirectories)))
            .Where(file => file != manifest)
            .Select(file => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))) + "  " + Path.GetRelativePath(Root, file).Replace(Path.DirectorySeparatorChar, '/'))
            .ToArray();
        try
        {
            File.WriteAllLines(manifest, lines);
            Assert.Equal(0, SelfTest.VerifyPackageIntegrity());
            // Overwriting the first 64 characters replaces only the first entry's hash with zeros,
            // leaving its path intact.
            lines[0] = new string('0', 64) + lines[0][64..];
            File.WriteAllLines(manifest, lines);
            Assert.Equal(48, SelfTest.VerifyPackageIntegrity());
        }
        finally
        {
            // The manifest is removed even when an assertion fails, so later runs start without
            // one.
            File.Delete(manifest);
        }
    }
}
