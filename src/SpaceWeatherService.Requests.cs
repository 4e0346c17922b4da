using System.Text.Json;
using static AuPropMonFull.App;

namespace AuPropMonFull;

/// <summary>
/// The calls the window makes: one payload per range, the latest SDO HMI image, and a forced
/// re-read of the slow DONKI sources.
/// </summary>
internal sealed partial class SpaceWeatherService
{
    private const string HmiImageUrl = "https://sdo.gsfc.nasa.gov/assets/img/latest/latest_1024_HMIIC.jpg";
    private static readonly TimeSpan HmiImageInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan HmiImageRetryInterval = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Concurrent calls for one range share the request in flight, unless the token it runs with
    /// has been cancelled.
    /// </summary>
    internal Task<SpaceWeatherResult> GetAsync(string range, CancellationToken cancellationToken)
    {
        lock (_requestLock)
        {
            if (_inflightRequests.TryGetValue(range, out var inflight) && !inflight.Task.IsCompleted && !inflight.Token.IsCancellationRequested)
                return inflight.Task.WaitAsync(cancellationToken);
            var task = LoadAsync(range, cancellationToken);
            _inflightRequests[range] = (task, cancellationToken);
            return task;
        }
    }

    /// <summary>
    /// A fresh payload with complete core data is saved as the range's last good payload. Without
    /// one, that saved payload is served while it is valid for the range and at most a day old; a
    /// saved file that fails this is moved aside. With neither, the fresh payload goes out as it
    /// is, so the page shows what there is.
    /// </summary>
    private async Task<SpaceWeatherResult> LoadAsync(string range, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_cacheDirectory, $"space-weather-{RangeKey(range)}.json");
        string? fresh = null;
        try { fresh = await GetFreshAsync(range, cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception error) { WriteCrash(error); }
        if (fresh is not null && HasCompleteCoreData(fresh))
        {
            try { await WriteJsonCacheAsync(path, fresh); }
            catch (Exception error) { WriteTrace("The last good payload cannot be saved: " + error.Message); }
            return new SpaceWeatherResult(fresh, false);
        }
        var (saved, savedAt) = ReadJsonCache(path);
        if (saved is not null)
        {
            if (HasCompleteCoreDataForRange(saved, range) && IsUsableFetchedAt(saved))
                return new SpaceWeatherResult(saved, true);
            QuarantineCache(path, "not a usable payload for " + range, savedAt);
        }
        return fresh is not null
            ? new SpaceWeatherResult(fresh, false)
            : throw new InvalidDataException("No space-weather data could be read and no saved payload is usable.");
    }

    private static bool IsUsableFetchedAt(string json)
    {
        using var document = JsonDocument.Parse(json);
        return ParseUtc(Text(document.RootElement, "fetchedAt")!) is { } fetchedAt
            && IsUsableCacheTimestamp(fetchedAt, DateTimeOffset.UtcNow, TimeSpan.FromHours(24));
    }

    /// <summary>
    /// Reads are serialised and made at most once per interval, and after a failure not again
    /// before the retry interval. Only a valid JPEG is kept; the saved copy is served in between
    /// and when the network fails.
    /// </summary>
    internal async Task<HmiImageResult> GetHmiImageAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(_cacheDirectory, "sdo-hmi-latest.jpg");
        await HmiImageLock.WaitAsync(cancellationToken);
        try
        {
            var now = DateTimeOffset.UtcNow;
            DateTimeOffset? savedAt = File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero) : null;
            DateTimeOffset? lastFailure;
            lock (SlowCacheLock) lastFailure = SlowAttemptTimes.TryGetValue("sdo-hmi", out var failed) ? failed : null;
            if ((savedAt is null || !IsFreshSlowCache(savedAt.Value, now, HmiImageInterval))
                && ShouldRetrySlowSource(lastFailure, now, HmiImageRetryInterval))
            {
                try
                {
                    var bytes = await ReadWithRetriesAsync(HmiImageUrl, cancellationToken, 30, 2,
                        body => IsValidJpeg(body) ? body : throw new InvalidDataException("The SDO HMI image is not a valid JPEG."));
                    Directory.CreateDirectory(_cacheDirectory);
                    await AtomicFile.WriteAllBytesAsync(path, bytes);
                    lock (SlowCacheLock) SlowAttemptTimes.Remove("sdo-hmi");
                    return new HmiImageResult(bytes, false, DateTimeOffset.UtcNow);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch (Exception error)
                {
                    LogSourceFailure(HmiImageUrl, error);
                    lock (SlowCacheLock) SlowAttemptTimes["sdo-hmi"] = DateTimeOffset.UtcNow;
                }
            }
            var saved = savedAt is null ? null : await File.ReadAllBytesAsync(path, cancellationToken);
            return saved is not null && IsValidJpeg(saved)
                ? new HmiImageResult(saved, true, savedAt!.Value)
                : throw new InvalidDataException("No SDO HMI image could be read and no saved copy is usable.");
        }
        finally
        {
            HmiImageLock.Release();
        }
    }

    /// <summary>The next GetFreshAsync asks DONKI at once; the page's manual refresh reaches this.</summary>
    internal void RequestSlowSourceRefresh()
    {
        Interlocked.Exchange(ref _forceCmeRefresh, 1);
        Interlocked.Exchange(ref _forceFlareRefresh, 1);
    }
}
