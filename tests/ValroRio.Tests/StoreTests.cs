/*
 * Tests for the hourly usage store and the per-app usage store, covering hour bucketing, day and
 * billing-cycle ranges, how cumulative snapshots are booked by traffic class, and JSON
 * persistence. Each test fills new stores through Add or Feed and reads the results back through
 * the query methods. The save tests write under AppSettings.DataDir and then load the same file
 * into a new instance.
 */
using ValroRio.Core;

namespace ValroRio.Tests;

public class UsageStoreTests
{
    [Fact]
    public void Hourly_buckets_half_open_totals_and_zero_filled_days()
    {
        var u = new UsageStore();
        var today = DateTime.Today;
        // Adds at 15:42 and 15:05 merge into the 15:00 bucket: 100+200, 10+20, 5+0, 1+0.
        u.Add(today.AddHours(15).AddMinutes(42), 100, 10, 5, 1);
        u.Add(today.AddHours(15).AddMinutes(5), 200, 20, 0, 0);
        u.Add(today.AddHours(14), 0, 0);                       // idle: no bucket
        u.Add(today.AddDays(-2).AddHours(9), 1000, 100);

        var hour = Assert.Single(u.Hourly(today, today.AddDays(1)));
        Assert.Equal((today.AddHours(15), new UsageTotals(300, 30, 5, 1)), hour);
        // Total here is 330, the 300 plus the 30, without the 5 and 1. Ranges are half-open, so
        // 14:00–15:00 and 16:00–17:00 both miss the 15:00 bucket.
        Assert.Equal(330, u.Total(today.AddHours(15), today.AddHours(16)).Total);
        Assert.Equal(0, u.Total(today.AddHours(14), today.AddHours(15)).Total);
        Assert.Equal(0, u.Total(today.AddHours(16), today.AddHours(17)).Total);

        // Daily runs newest first from today. Index 1 is yesterday, which has no data and so holds
        // default totals. Index 2 holds the 1000+100 added two days back.
        var days = u.Daily(7);
        Assert.Equal(7, days.Count);
        Assert.Equal(today, days[0].Day);
        Assert.Equal(330, days[0].Totals.Total);
        Assert.Equal(default, days[1].Totals);
        Assert.Equal(1100, days[2].Totals.Total);
        Assert.Equal(today.AddDays(-6), days[6].Day);
    }

    /// <summary>
    /// A configured day past the end of a month falls back to that month's last day. For example,
    /// 2025-02-10 with day 31 starts on January 31, and 2025-02-28 noon with day 31 starts at that
    /// midnight.
    /// </summary>
    [Theory]
    [InlineData("2025-02-10", 31, "2025-01-31")]
    [InlineData("2025-03-03", 10, "2025-02-10")]
    [InlineData("2025-02-28 12:00", 31, "2025-02-28")]
    [InlineData("2024-02-29 08:00", 30, "2024-02-29")]
    public void Cycle_start_is_clamped_to_short_months(string now, int day, string start)
        => Assert.Equal(DateTime.Parse(start), UsageStore.CycleStart(DateTime.Parse(now), day));

    /// <summary>
    /// From 2025-01-31 with day 31, the end is clamped to February 28.
    /// </summary>
    [Theory]
    [InlineData("2025-02-28", 31, "2025-03-31")]
    [InlineData("2025-01-31", 31, "2025-02-28")]
    [InlineData("2025-03-10", 10, "2025-04-10")]
    public void Cycle_end_takes_the_configured_day_of_the_next_month(string start, int day, string end)
        => Assert.Equal(DateTime.Parse(end), UsageStore.CycleEnd(DateTime.Parse(start), day));

    [Fact]
    public void Save_and_load_keep_the_buckets_and_read_old_two_element_ones()
    {
        var hour = DateTime.Today.AddHours(10);
        var u = new UsageStore();
        u.Add(hour, 100, 50, 7, 3);
        u.Save();
        var loaded = new UsageStore();
        loaded.Load();
        Assert.Equal(new UsageTotals(100, 50, 7, 3), loaded.Total(hour, hour.AddHours(1)));

        // Older files held a two-element array per hour key, and the missing values load as zero.
        File.WriteAllText(Path.Combine(AppSettings.DataDir, "usage.json"), $"{{\"{hour:yyyy-MM-ddTHH}\":[40,4]}}");
        var old = new UsageStore();
        old.Load();
        Assert.Equal(new UsageTotals(40, 4, 0, 0), old.Total(hour, hour.AddHours(1)));
    }
}

public class AppUsageStoreTests
{
    /// <summary>
    /// Builds a snapshot whose only app entry, "chrome", has six cumulative counters.
    /// </summary>
    static NetSnapshot Snap(string boot, params long[] chrome) => new(boot, 0, 0, 0, 0, 0, 0, 0, new() { ["chrome"] = chrome });
    static readonly DateTime T0 = DateTime.Today.AddHours(12);

    [Theory]
    [InlineData(false, 2300, 1400, 300)]
    [InlineData(true, 2000, 1000, 1000)]
    public void First_snapshot_primes_then_deltas_are_booked_by_class(bool privateAsLan, long down, long up, long lan)
    {
        var s = new AppUsageStore();
        // The first snapshot only sets the baseline, so no rows exist yet even though HasData is
        // true.
        s.Feed(Snap("b1", 10, 20, 30, 40, 1000, 500), T0, privateAsLan);
        Assert.True(s.HasData);
        Assert.Empty(s.Rows(DateTime.Today));

        // The deltas are 100, 200, 300, 400, 2000 and 1000. With privateAsLan false, down is
        // 2000+300, up is 1000+400 and LAN is 100+200. With it true, the 300 and 400 move to LAN.
        // Over one second, each rate equals its byte delta.
        s.Feed(Snap("b1", 110, 220, 330, 440, 3000, 1500), T0.AddSeconds(1), privateAsLan);
        var row = Assert.Single(s.Rows(DateTime.Today));
        Assert.Equal(("chrome", (double)down, (double)up, down + up, down + up, lan),
            (row.Name, row.DownBps, row.UpBps, row.TodayInternet, row.PeriodInternet, row.TodayLan));
    }

    [Fact]
    public void New_boot_only_primes_and_top_apps_rank_by_internet_bytes()
    {
        var s = new AppUsageStore();
        s.Feed(new NetSnapshot("b1", 0, 0, 0, 0, 0, 0, 0, new() { ["a"] = [0, 0, 0, 0, 0, 0], ["b"] = [0, 0, 0, 0, 0, 0] }), T0, false);
        // For b, the 9999 sits in the first counter, which is booked as LAN, so only its 300
        // counts toward the ranking.
        s.Feed(new NetSnapshot("b1", 0, 0, 0, 0, 0, 0, 0, new() { ["a"] = [0, 0, 0, 0, 100, 0], ["b"] = [9999, 0, 0, 0, 300, 0] }), T0.AddSeconds(1), false);
        // A new boot id only resets the baseline, so a's 5000 is not booked, and the next feed at
        // 5400 adds 400.
        s.Feed(new NetSnapshot("b2", 0, 0, 0, 0, 0, 0, 0, new() { ["a"] = [0, 0, 0, 0, 5000, 0] }), T0.AddSeconds(2), false);
        Assert.Equal(new Dictionary<string, long> { ["b"] = 300, ["a"] = 100 }, s.TopApps(DateTime.Today, 10));
        Assert.Equal(["b"], s.TopApps(DateTime.Today, 1).Keys);

        s.Feed(new NetSnapshot("b2", 0, 0, 0, 0, 0, 0, 0, new() { ["a"] = [0, 0, 0, 0, 5400, 0] }), T0.AddSeconds(3), false);
        Assert.Equal(500, s.TopApps(DateTime.Today, 10)["a"]);

        s.Feed(null!, T0.AddSeconds(4), false);
        Assert.False(s.HasData);
    }

    [Fact]
    public void Save_and_load_keep_the_daily_totals()
    {
        var s = new AppUsageStore();
        s.Feed(Snap("b1", 0, 0, 0, 0, 0, 0), T0, false);
        s.Feed(Snap("b1", 5, 6, 0, 0, 700, 80), T0.AddSeconds(1), false);
        s.Save();

        var loaded = new AppUsageStore();
        loaded.Load();
        var row = Assert.Single(loaded.Rows(DateTime.Today));
        // Internet is 700+80 and LAN is 5+6. The rate is not restored, so it reads zero.
        Assert.Equal((780L, 11L, 0d), (row.TodayInternet, row.TodayLan, row.DownBps));
    }
}
