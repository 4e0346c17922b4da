/*
 * Tests how the app saves its window state, hides API keys in the trace log, writes files
 * atomically, prepares portable storage, protects keys and cleans up old leftovers. Several tests
 * use the app's real data and log directories, so earlier runs or other tests may already have
 * files there. The other tests work in `_temporary`, which is created fresh for each test
 * instance.
 */
using Xunit;

namespace AuPropMonFull.Tests;

/// <summary>The settings file, the logs and the storage rules under them.</summary>
public sealed class StorageAndSettingsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder. Nothing
    /// here deletes it afterwards.
    /// </summary>
    private readonly string _temporary = Directory.CreateTempSubdirectory("aupropmon-test-").FullName;

    [Fact]
    public void SettingsRoundTripAndACorruptFileIsMovedAside()
    {
        var path = Path.Combine(AppDataPaths.DataDirectory, "desktop-state.json");
        Assert.True(DesktopStateStore.Save(new DesktopState { HasBounds = true, Left = 40, Top = 30, Width = 1000, Height = 700, Maximized = true, ZoomFactor = 1.25, StartHidden = true }));
        var loaded = DesktopStateStore.Load();
        Assert.Equal((true, 40.0, 30.0, 1000.0, 700.0, true, 1.25, true),
            (loaded.HasBounds, loaded.Left, loaded.Top, loaded.Width, loaded.Height, loaded.Maximized, loaded.ZoomFactor, loaded.StartHidden));

        // Aside copies are counted first, so leftovers from earlier runs don't break the "one
        // more" check below.
        var asideBefore = Directory.GetFiles(AppDataPaths.DataDirectory, "desktop-state.serult-*.json").Length;
        File.WriteAllText(path, "{ not json");
        // The file now holds text that isn't JSON, so Load must fall back to defaults rather than
        // throw.
        var defaults = DesktopStateStore.Load();
        Assert.Equal((false, 1280.0, 1.0), (defaults.HasBounds, defaults.Width, defaults.ZoomFactor));
        // Exactly one new aside copy shows that the bad file was moved aside, not silently
        // overwritten.
        Assert.Equal(asideBefore + 1, Directory.GetFiles(AppDataPaths.DataDirectory, "desktop-state.serult-*.json").Length);
        // A later Load still gives defaults, so the corrupt content does not come back.
        Assert.False(DesktopStateStore.Load().StartHidden);
    }

    [Fact]
    public void TraceLinesHideApiKeysAndLongEntriesAreBounded()
    {
        // The shared trace.log keeps older lines, so a unique marker lets Single pick out exactly
        // this entry.
        var marker = Guid.NewGuid().ToString("N");
        App.WriteTrace($"{marker} GET https://example.invalid/x?api_key=PERSONAL_KEY_123&startDate=1");
        var line = File.ReadLines(Path.Combine(AppDataPaths.LogDirectory, "trace.log")).Single(text => text.Contains(marker));
        Assert.Contains("api_key=[API key hidden]&startDate=1", line);
        Assert.DoesNotContain("PERSONAL_KEY_123", line);

        // The input has 200,000 filler characters between a head and a tail, far more than the
        // bound.
        var bounded = App.SanitizeLogEntryForTest("HEAD-api_key=PERSONAL_KEY_123&x=1-" + new string('L', 200_000) + "-TAIL");
        // The result is cut to exactly 131,072 characters (128 × 1,024), and the head and tail
        // survive the cut.
        Assert.Equal(131_072, bounded.Length);
        Assert.StartsWith("HEAD-api_key=[API key hidden]&x=1-", bounded);
        Assert.EndsWith("-TAIL", bounded);
        Assert.Contains("middle of an excessively long log entry omitted", bounded);
    }

    [Fact]
    public async Task AtomicWritesLeaveOneWholeContentAndNoTemporaryFile()
    {
        var target = Path.Combine(_temporary, "state.json");
        // Twelve distinct 8,192-character strings, 'A' through 'L', are used, so a torn or mixed
        // write would match none of them.
        var contents = Enumerable.Range(0, 12).Select(index => new string((char)('A' + index), 8192)).ToArray();
        await Task.WhenAll(contents.Select(content => AtomicFile.WriteAllTextAsync(target, content)));
        // Any one whole content may win the race; only a blend would fail.
        Assert.Contains(File.ReadAllText(target), contents);

        // A target that is a folder makes the move fail; the temporary file still goes.
        var blocked = Directory.CreateDirectory(Path.Combine(_temporary, "blocked.json")).FullName;
        Assert.ThrowsAny<IOException>(() => AtomicFile.WriteAllText(blocked, "x"));
        Assert.Empty(Directory.GetFiles(_temporary, "*.tmp-*"));
    }

    [Fact]
    public void PortableStorageIsPreparedOnlyWhereBothFoldersAreWritable()
    {
        Assert.True(AppDataPaths.TryPreparePortableStorage(Path.Combine(_temporary, "ok"), out var data, out var logs));
        Assert.True(Directory.Exists(data) && Directory.Exists(logs));
        Assert.Empty(Directory.GetFiles(data, ".write-test-*").Concat(Directory.GetFiles(logs, ".write-test-*")));

        var blocked = Directory.CreateDirectory(Path.Combine(_temporary, "blocked")).FullName;
        // A file named "logs" sits where the log folder must go, so preparing storage there has to
        // fail.
        File.WriteAllText(Path.Combine(blocked, "logs"), "in the way");
        Assert.False(AppDataPaths.TryPreparePortableStorage(blocked, out _, out _));
    }

    [Fact]
    public void ProtectedKeysAreRefusedWhenOversizedAndRoundTripWhereProtectionWorks()
    {
        // This value is one character past 2,048.
        Assert.Null(SecretProtection.Unprotect(new string('A', 2_049)));
        Assert.Null(SecretProtection.Unprotect("not base64!"));
        var key = new string('K', 40);
        // DPAPI exists only on Windows; elsewhere Protect gives null rather than a weak form.
        if (SecretProtection.Protect(key) is { } protectedKey) Assert.Equal(key, SecretProtection.Unprotect(protectedKey));
    }

    [Fact]
    public void StorageMaintenanceRemovesOldLeftovers()
    {
        var leftover = Path.Combine(AppDataPaths.DataDirectory, $"old.json.tmp-{Guid.NewGuid():N}");
        File.WriteAllText(leftover, "x");
        // The leftover is backdated two days so that it is old enough for maintenance to remove.
        File.SetLastWriteTimeUtc(leftover, DateTime.UtcNow.AddDays(-2));
        var profile = Directory.CreateDirectory(Path.Combine(AppDataPaths.DataDirectory, "webview2-smoke-2147483646")).FullName;
        Directory.SetLastWriteTimeUtc(profile, DateTime.UtcNow.AddDays(-2));

        var snapshot = StorageMaintenance.Run();
        Assert.False(File.Exists(leftover));
        Assert.False(Directory.Exists(profile));
        // The checks use ">=" because the shared data directory may hold other old leftovers that
        // the same run removes.
        Assert.True(snapshot.RemovedTemporaryFiles >= 1 && snapshot.RemovedSmokeProfiles >= 1);
    }
}
