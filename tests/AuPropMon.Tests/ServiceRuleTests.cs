/*
 * Exercises SpaceWeatherService's static helpers one rule at a time, using small literal inputs
 * and a fixed now, so each boundary shows as a pair of nearly identical cases. The rules cover
 * flare classes and shock and high-speed-stream scoring. They also cover the normalisers for
 * X-ray, Kp forecast and parallel-array feeds, and the merging of DONKI history. The rest concern
 * cache timing and names, error text, response size and content checks, and payload completeness
 * for a range.
 */
using System.Text.Json;
using Xunit;

namespace AuPropMonFull.Tests;

/// <summary>The rules that the payload and the reading layer rest on.</summary>
public sealed class ServiceRuleTests
{
    /// <summary>
    /// The smallest payload the completeness check accepts for "3 nap". Later tests splice fields
    /// into it by dropping its closing brace, or remove its kp entry.
    /// </summary>
    private const string CanonicalPayload = """
        {"schemaVersion":1,"requestedRange":"3 nap","availableRange":"3 nap","fetchedAt":"2026-08-31T00:00:00Z","xray":[{"time":"2026-08-31T00:00:00Z","flux":1e-7}],"metrics":{"kp":3.0,"kpTime":"2026-08-31T00:00:00Z","kpStatus":"observed","kpSource":"GFZ Potsdam","hp30":3,"hp30Time":null,"hp30Status":null,"speed":420.0,"speedTime":"2026-08-31T00:00:00Z","bz":-2.0,"bt":8,"magTime":"2026-08-31T00:00:00Z"}}
        """;

    [Fact]
    public void FlareClassIsChosenBeforeRounding()
    {
        // The letter is picked from the unrounded flux, and the number is the flux divided by that
        // class's lower bound. 9.999e-5 is below 1e-4, so it stays M and prints as M10.0 once
        // 9.999 is rounded, while 1e-4 itself is X1.0.
        Assert.Equal("X1.0", SpaceWeatherService.FlareClassFromFluxForTest(1e-4));
        Assert.Equal("M10.0", SpaceWeatherService.FlareClassFromFluxForTest(9.999e-5));
        Assert.Equal("M2.5", SpaceWeatherService.FlareClassFromFluxForTest(2.5e-5));
        Assert.Equal("C1.0", SpaceWeatherService.FlareClassFromFluxForTest(1e-6));
        Assert.Equal("B1.0", SpaceWeatherService.FlareClassFromFluxForTest(1e-7));
        Assert.Equal("A1.0", SpaceWeatherService.FlareClassFromFluxForTest(1e-8));
    }

    [Fact]
    public void ShockScoreRewardsEachSignalAndSimultaneousConfirmation()
    {
        // The same five readings score 75 and reach 100 once the last flag is set. Far larger
        // readings still give 100, so the total is capped, and all-null readings give 0 whatever
        // the flag. Negative jumps with a positive last reading also score 0.
        Assert.Equal(75, SpaceWeatherService.CalculateShockScoreForTest(50, 2.5, 8, 2.5, -12, false));
        Assert.Equal(100, SpaceWeatherService.CalculateShockScoreForTest(50, 2.5, 8, 2.5, -12, true));
        Assert.Equal(100, SpaceWeatherService.CalculateShockScoreForTest(900, 50, 80, 50, -90, true));
        Assert.Equal(0, SpaceWeatherService.CalculateShockScoreForTest(null, null, null, null, null, true));
        Assert.Equal(0, SpaceWeatherService.CalculateShockScoreForTest(-80, 0.5, -4, 0.2, 12, false));
    }

    [Fact]
    public void SustainedSpeedRunEndsAtAGapOrASlowSample()
    {
        var latest = new DateTimeOffset(2026, 9, 5, 10, 0, 0, TimeSpan.Zero);
        const string gap = """
            [{"time_tag":"2026-09-05T10:00:00Z","proton_speed":600},{"time_tag":"2026-09-05T09:59:00Z","proton_speed":590},
             {"time_tag":"2026-09-05T09:58:00Z","proton_speed":580},{"time_tag":"2026-09-05T09:30:00Z","proton_speed":570}]
            """;
        // Samples one minute apart at 600, 590 and 580 run back two minutes from the latest, and
        // the 28-minute gap before 570 ends the run, giving 2. Making 580 slow stops the run after
        // one minute, and making the latest sample slow gives 0 at once.
        Assert.Equal(2, SpaceWeatherService.SustainedSpeedMinutesForTest(gap, latest, 450));
        Assert.Equal(1, SpaceWeatherService.SustainedSpeedMinutesForTest(gap.Replace("580", "440"), latest, 450));
        Assert.Equal(0, SpaceWeatherService.SustainedSpeedMinutesForTest(gap.Replace("600", "400"), latest, 450));
    }

    [Fact]
    public void HighSpeedStreamClassificationMatchesWhatThePayloadCheckAccepts()
    {
        // The coronal-hole case passes true, 25 and a time. The after-shock case differs from it
        // only in 80 and a null time, and that is enough to clear PossibleCoronalHoleOrigin.
        var quiet = SpaceWeatherService.ClassifyHighSpeedStream(390, 370, 20, false, 0, null, "test");
        var coronalHole = SpaceWeatherService.ClassifyHighSpeedStream(625, 390, 180, true, 25, "2026-08-31T00:00:00Z", "test");
        var afterShock = SpaceWeatherService.ClassifyHighSpeedStream(625, 390, 180, true, 80, null, "test");
        var full = SpaceWeatherService.ClassifyHighSpeedStream(600, 400, 180, true, 0, null, "test");
        Assert.Equal(("quiet", false), (quiet.Level, quiet.PossibleCoronalHoleOrigin));
        Assert.Equal(("active", "high", true), (coronalHole.Level, coronalHole.Confidence, coronalHole.PossibleCoronalHoleOrigin));
        Assert.False(afterShock.PossibleCoronalHoleOrigin);
        Assert.Equal(100, full.Score);
        // Every model, including one built from null readings, is spliced into the canonical
        // payload and must pass HasCompleteCoreData, so each of these classifier outputs is one
        // the payload check accepts.
        foreach (var model in new[] { quiet, coronalHole, afterShock, full, SpaceWeatherService.ClassifyHighSpeedStream(null, null, 0, false, 0, null, "test") })
        {
            var payload = CanonicalPayload.Trim()[..^1] + ",\"highSpeedStream\":" + SpaceWeatherService.SerializeHighSpeedStreamForTest(model) + "}";
            Assert.True(SpaceWeatherService.HasCompleteCoreData(payload), payload);
        }
    }

    [Fact]
    public void NormalisersKeepTheRightChannelDuplicateAndWindow()
    {
        // Now is 10:03. The row an hour later is dropped, as is the short-channel row, and the
        // minute listed twice appears once, as 1.5e-7. The result runs oldest first.
        using var xray = JsonDocument.Parse(SpaceWeatherService.NormalizeXrayForTest("""
            [{"time_tag":"2026-09-05T10:02:00Z","flux":2e-7,"energy":"0.1-0.8nm"},
             {"time_tag":"2026-09-05T10:01:00Z","flux":1e-7,"energy":"0.1-0.8nm"},
             {"time_tag":"2026-09-05T10:01:00Z","flux":1.5e-7,"energy":"0.1-0.8nm"},
             {"time_tag":"2026-09-05T10:01:00Z","flux":3e-9,"energy":"0.05-0.4nm"},
             {"time_tag":"2026-09-05T11:00:00Z","flux":9e-7,"energy":"0.1-0.8nm"}]
            """, new DateTimeOffset(2026, 9, 5, 10, 3, 0, TimeSpan.Zero)));
        Assert.Equal([1.5e-7, 2e-7], xray.RootElement.EnumerateArray().Select(point => point.GetProperty("flux").GetDouble()));

        // Now is 12:00. Three predicted rows share one time, and the highest, 4, is kept; the
        // observed row and the row several days ahead are dropped. The rest is sorted by time, so
        // the next day's G1 row comes second with its scale.
        using var forecast = JsonDocument.Parse(SpaceWeatherService.NormalizeKpForecastForTest("""
            [{"time_tag":"2026-09-06T03:00:00Z","kp":5,"observed":"predicted","noaa_scale":"G1"},
             {"time_tag":"2026-09-05T15:00:00Z","kp":3,"observed":"predicted","noaa_scale":null},
             {"time_tag":"2026-09-05T15:00:00Z","kp":4,"observed":"predicted","noaa_scale":null},
             {"time_tag":"2026-09-05T15:00:00Z","kp":2,"observed":"predicted","noaa_scale":null},
             {"time_tag":"2026-09-05T18:00:00Z","kp":6,"observed":"observed"},
             {"time_tag":"2026-09-10T00:00:00Z","kp":9,"observed":"predicted"}]
            """, new DateTimeOffset(2026, 9, 5, 12, 0, 0, TimeSpan.Zero)));
        var points = forecast.RootElement.EnumerateArray().ToArray();
        Assert.Equal([4.0, 5.0], points.Select(point => point.GetProperty("kp").GetDouble()));
        Assert.Equal("G1", points[1].GetProperty("scale").GetString());

        // Rows are matched across the arrays by index, and the latest time not after now wins
        // regardless of order. So 09:30 beats the earlier 09:00 listed after it, and the 12:00
        // row, two hours ahead, is ignored.
        using var latest = JsonDocument.Parse(SpaceWeatherService.LastParallelValueForTest("""
            {"datetime":["2026-09-05T09:30:00Z","2026-09-05T09:00:00Z","2026-09-05T12:00:00Z"],"Kp":[4.0,3.0,9.0],"status":["now","def","now"]}
            """, "Kp", new DateTimeOffset(2026, 9, 5, 10, 0, 0, TimeSpan.Zero)));
        Assert.Equal((4.0, "2026-09-05T09:30:00Z"), (latest.RootElement.GetProperty("value").GetDouble(), latest.RootElement.GetProperty("time").GetString()));
    }

    [Fact]
    public void DonkiHistoryMergeKeepsFreshRowsWithinTheWindow()
    {
        // Saved rows are passed first, fresh ones second, then now, and only two of the six rows
        // remain. A fresh row replaces the saved one with the same activityID, and the saved row
        // two months old falls outside the window. A row starting after now and a row with no ID
        // are dropped, while the flare keyed by flrID and beginTime is kept.
        using var merged = JsonDocument.Parse(SpaceWeatherService.MergeDonkiHistoryForTest(
            """[{"activityID":"old","startTime":"2026-07-01T00:00:00Z"},{"activityID":"same","startTime":"2026-08-20T00:00:00Z","note":"saved"},{"flrID":"flare","beginTime":"2026-08-30T00:00:00Z"}]""",
            """[{"activityID":"same","startTime":"2026-08-20T00:00:00Z","note":"fresh"},{"activityID":"future","startTime":"2026-09-02T00:00:00Z"},{"startTime":"2026-08-31T00:00:00Z"}]""",
            new DateTimeOffset(2026, 9, 1, 0, 0, 0, TimeSpan.Zero)));
        var rows = merged.RootElement.EnumerateArray().ToArray();
        Assert.Equal(2, rows.Length);
        Assert.Equal("fresh", rows[0].GetProperty("note").GetString());
        Assert.Equal("flare", rows[1].GetProperty("flrID").GetString());
    }

    [Fact]
    public void SlowSourceThrottleAndCacheTimesFollowTheirIntervals()
    {
        var now = new DateTimeOffset(2026, 9, 5, 12, 0, 0, TimeSpan.Zero);
        var interval = TimeSpan.FromMinutes(3);
        // A retry is due once at least the interval has passed (exactly 3 minutes counts), when
        // nothing was tried yet, or when the last attempt lies in the future. The cache is fresh
        // only while strictly younger than the interval, and not when stamped ahead of now.
        Assert.False(SpaceWeatherService.ShouldRetrySlowSourceForTest(now.AddMinutes(-2), now, interval));
        Assert.True(SpaceWeatherService.ShouldRetrySlowSourceForTest(now.AddMinutes(-3), now, interval));
        Assert.True(SpaceWeatherService.ShouldRetrySlowSourceForTest(null, now, interval));
        Assert.True(SpaceWeatherService.ShouldRetrySlowSourceForTest(now.AddMinutes(1), now, interval));
        Assert.True(SpaceWeatherService.IsFreshSlowCacheForTest(now.AddMinutes(-2), now, interval));
        Assert.False(SpaceWeatherService.IsFreshSlowCacheForTest(now.AddMinutes(-3), now, interval));
        Assert.False(SpaceWeatherService.IsFreshSlowCacheForTest(now.AddMinutes(1), now, interval));
        // Cache times up to five minutes ahead are plausible and six minutes are not. A saved
        // payload exactly 24 hours old is still usable under a 24-hour limit, and one 25 hours old
        // is not.
        Assert.True(SpaceWeatherService.IsPlausibleCacheTimestamp(now.AddMinutes(5), now));
        Assert.False(SpaceWeatherService.IsPlausibleCacheTimestamp(now.AddMinutes(6), now));
        Assert.True(SpaceWeatherService.IsUsableCacheTimestamp(now.AddHours(-24), now, TimeSpan.FromHours(24)));
        Assert.False(SpaceWeatherService.IsUsableCacheTimestamp(now.AddHours(-25), now, TimeSpan.FromHours(24)));
        // The corrupt-file name appends the UTC time to the millisecond and the GUID as 32 hex
        // digits without hyphens, then .serult.
        Assert.Equal("space-weather.json.20260906-123456-789-00112233445566778899aabbccddeeff.serult",
            SpaceWeatherService.CorruptCacheName("space-weather.json", new DateTimeOffset(2026, 9, 6, 12, 34, 56, 789, TimeSpan.Zero), Guid.Parse("00112233-4455-6677-8899-aabbccddeeff")));
        // The cooldown key drops the scheme and query string, leaving host and path in the form
        // sourceStatus uses.
        Assert.Equal("ccmc.gsfc.nasa.gov/DONKI-API/get/CME", SpaceWeatherService.SourceCooldownKeyForTest(SpaceWeatherService.DonkiApiBaseForTest + "/CME?startDate=2026-10-04"));
    }

    [Fact]
    public void SafeErrorTextHidesTheKeyAndStaysShort()
    {
        const string key = "PERSONAL_TEST_KEY_1234567890";
        // The key appears both as a query value and as plain text, and the message runs past 300
        // characters. The result must hold neither the key nor the parameter name and must fit in
        // 160 characters.
        var text = SpaceWeatherService.SafeErrorMessageForTest("https://example.invalid/x?api_key=" + key,
            "Failed: https://example.invalid/x?startDate=1&api_key=" + key + "; key: " + key + new string('.', 300));
        Assert.DoesNotContain(key, text);
        Assert.DoesNotContain("api_key", text, StringComparison.OrdinalIgnoreCase);
        Assert.True(text.Length <= 160);
    }

    [Fact]
    public void ResponseChecksRefuseWhatCannotBeKept()
    {
        // HTML text fails the image check, so an error page answered in place of the image is
        // refused.
        Assert.True(SpaceWeatherService.IsValidJpeg([0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x00, 0x00, 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x10, 0x00, 0x10, 0x00, 0x03, 0xFF, 0xD9]));
        Assert.False(SpaceWeatherService.IsValidJpeg([0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x40, 0x00, 0x40, 0x00, 0x03, 0x01, 0x11, 0x00, 0xFF, 0xD9]));
        Assert.False(SpaceWeatherService.IsValidJpeg([0xFF, 0xD8, 0xFF, 0xD9]));
        Assert.False(SpaceWeatherService.IsValidJpeg("<html></html>"u8.ToArray()));
        // A missing length is allowed, the limit of 16,777,216 bytes (16 MiB) is inclusive, and a
        // negative length is refused. "[1]" counts as JSON content but an empty object does not.
        Assert.True(SpaceWeatherService.IsAllowedResponseLengthForTest(null));
        Assert.True(SpaceWeatherService.IsAllowedResponseLengthForTest(16_777_216));
        Assert.False(SpaceWeatherService.IsAllowedResponseLengthForTest(16_777_217));
        Assert.False(SpaceWeatherService.IsAllowedResponseLengthForTest(-1));
        Assert.True(SpaceWeatherService.HasJsonContentForTest("[1]"));
        Assert.False(SpaceWeatherService.HasJsonContentForTest("{}"));
        // 5,000 CME records are allowed and 5,001 DONKI flare records are refused.
        Assert.True(SpaceWeatherService.IsAllowedCmeSourceCount(5000));
        Assert.False(SpaceWeatherService.IsAllowedDonkiFlareSourceCount(5001));
    }

    [Fact]
    public void SlowSourceContentChecksRefuseBrokenAnswers()
    {
        // An Ovation answer needs a parseable observation time and at least one coordinate triple.
        // A forecast time earlier than the observation is refused, as is a forecast two days ahead
        // with no observation time.
        Assert.True(SpaceWeatherService.IsValidOvationObjectForTest("""{"Observation Time":"2026-09-05T10:00:00Z","coordinates":[[20,65,40]]}"""));
        Assert.False(SpaceWeatherService.IsValidOvationObjectForTest("""{"Observation Time":"bad","coordinates":[[20,65,40]]}"""));
        Assert.False(SpaceWeatherService.IsValidOvationObjectForTest("""{"Observation Time":"2026-09-05T10:00:00Z","coordinates":[]}"""));
        Assert.False(SpaceWeatherService.IsValidOvationObjectForTest("""{"Observation Time":"2026-09-05T10:00:00Z","Forecast Time":"2026-09-05T09:00:00Z","coordinates":[[20,65,40]]}"""));
        Assert.False(SpaceWeatherService.IsValidOvationObjectForTest($$"""{"Forecast Time":"{{DateTimeOffset.UtcNow.AddDays(2):O}}","coordinates":[[20,65,40]]}"""));
        // An issued line, a header and twenty day rows pass. A repeated day, a line that is not a
        // row, out-of-range values or an HTML page each make the whole text invalid.
        var outlook = ":Issued: 2026 Sep 04 1200 UTC\n# header\n" + string.Join('\n', Enumerable.Range(1, 20).Select(day => $"2026 Sep {day} 100 5 2"));
        Assert.True(SpaceWeatherService.IsValidOutlookTextForTest(outlook));
        Assert.False(SpaceWeatherService.IsValidOutlookTextForTest(outlook + "\n2026 Sep 20 100 5 2"));
        Assert.False(SpaceWeatherService.IsValidOutlookTextForTest(outlook + "\nnot a row"));
        Assert.False(SpaceWeatherService.IsValidOutlookTextForTest(outlook.Replace("100 5 2", "999 999 99")));
        Assert.False(SpaceWeatherService.IsValidOutlookTextForTest("<html>temporary error</html>"));
    }

    [Fact]
    public void CompleteCoreDataIsJudgedForTheRequestedRange()
    {
        // The same payload is complete for the range it was built for and not for another one, and
        // dropping kp alone makes it incomplete.
        Assert.True(SpaceWeatherService.HasCompleteCoreDataForRangeForTest(CanonicalPayload, "3 nap"));
        Assert.False(SpaceWeatherService.HasCompleteCoreDataForRangeForTest(CanonicalPayload, "7 nap"));
        Assert.False(SpaceWeatherService.HasCompleteCoreDataForRangeForTest(CanonicalPayload.Replace("\"kp\":3.0,", ""), "3 nap"));
    }
}
