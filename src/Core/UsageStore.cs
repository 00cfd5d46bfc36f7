using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ValroRio.Core;

/// <summary>
/// Historical measured internet traffic, per wall-clock hour. Lets the Dashboard answer
/// "how much did I download today / this week / this billing cycle".
///
/// Bucketed hourly rather than appended per-event: 24 buckets/day × 400 days × 16 bytes is trivial
/// and the aggregation queries (today + 7 d + 30 d) stay O(days). Local time is the right axis because
/// the two use cases that matter are the user's calendar day and their ISP billing day, not UTC day boundaries.
/// </summary>
public sealed class UsageStore
{
    // "2026-07-20T15" — local hour. Parsed with InvariantCulture so a locale change doesn't zero out history.
    const string KeyFormat = "yyyy-MM-ddTHH";

    readonly object _lock = new();
    readonly Dictionary<DateTime, long[]> _hours = new();   // local hour → [down, up, lanDown, lanUp]

    static string FilePath => Path.Combine(AppSettings.DataDir, "usage.json");

    /// <summary>
    /// Values are added as given, so a negative delta reduces the bucket. Only an all-zero call is
    /// skipped, which keeps idle hours out of the map.
    /// </summary>
    public void Add(DateTime t, long down, long up, long lanDown = 0, long lanUp = 0)
    {
        if (down == 0 && up == 0 && lanDown == 0 && lanUp == 0) return;
        // Minutes, seconds and Kind are dropped, so 15:42 and 15:05 land in the same 15:00 bucket.
        var h = new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0);
        lock (_lock)
        {
            // The array is created and mutated under the lock, so callers only ever see copies of
            // it.
            if (!_hours.TryGetValue(h, out var b)) _hours[h] = b = new long[4];
            b[0] += down; b[1] += up; b[2] += lanDown; b[3] += lanUp;
        }
    }

    /// <summary>Sum over [from, to) — half-open so "today" and "yesterday" never double-count an hour.</summary>
    public UsageTotals Total(DateTime from, DateTime to)
    {
        long d = 0, u = 0, ld = 0, lu = 0;
        lock (_lock)
            foreach (var (h, b) in _hours)
                if (h >= from && h < to) { d += b[0]; u += b[1]; ld += b[2]; lu += b[3]; }
        return new UsageTotals(d, u, ld, lu);
    }

    /// <summary>Hourly buckets in [from, to), oldest first. Used by the Analytics chart.</summary>
    public List<(DateTime Hour, UsageTotals Totals)> Hourly(DateTime from, DateTime to)
    {
        lock (_lock)
            return _hours.Where(kv => kv.Key >= from && kv.Key < to)
                .OrderBy(kv => kv.Key)
                .Select(kv => (kv.Key, new UsageTotals(kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3])))
                .ToList();
    }

    /// <summary>One entry per calendar day for the last `days`, newest first, zero-filled. Always returns the full range.</summary>
    public List<(DateTime Day, UsageTotals Totals)> Daily(int days)
    {
        // With days = 7 on the 20th, first is midnight on the 14th, and the result holds 7 dates
        // including today.
        var first = DateTime.Today.AddDays(-(days - 1));
        var agg = new Dictionary<DateTime, long[]>();   // local date → sums
        lock (_lock)
            foreach (var (h, b) in _hours)
            {
                if (h < first) continue;
                var day = h.Date;
                if (!agg.TryGetValue(day, out var s)) agg[day] = s = new long[4];
                for (int i = 0; i < 4; i++) s[i] += b[i];
            }
        var list = new List<(DateTime, UsageTotals)>();
        // Days with no bucket are filled with default totals, so the list length is always exactly
        // days.
        for (var d = DateTime.Today; d >= first; d = d.AddDays(-1))
        {
            var bytes = agg.TryGetValue(d, out var b) ? new UsageTotals(b[0], b[1], b[2], b[3]) : default(UsageTotals);
            list.Add((d, bytes));
        }
        return list;
    }

    /// <summary>
    /// Start of the billing cycle containing `now`, where the cycle resets on `day` of the month
    /// (ISP paydays rarely land on the 1st). Clamped so day 31 still means "the 31st (or last day)
    /// of this month" rather than silently rolling into next month.
    /// </summary>
    public static DateTime CycleStart(DateTime now, int day)
    {
        day = Math.Clamp(day, 1, 31);
        // This clamps to the month's length, so day 31 in February gives the 28th or 29th.
        DateTime Make(int y, int m) => new(y, m, Math.Min(day, DateTime.DaysInMonth(y, m)));
        var thisMonth = Make(now.Year, now.Month);
        // Before this month's reset point, the cycle began in the previous month. For example, on
        // the 3rd with day 10, the cycle starts on the 10th of last month.
        if (now < thisMonth) { var p = now.AddMonths(-1); thisMonth = Make(p.Year, p.Month); }
        return thisMonth;
    }

    public static DateTime CycleEnd(DateTime cycleStart, int day)
    {
        // AddMonths may already clamp, so the day is recomputed from the configured day. That way
        // a cycle starting on Feb 28 with day 31 ends on Mar 31, not Mar 28.
        var n = cycleStart.AddMonths(1);
        day = Math.Clamp(day, 1, 31);
        return new DateTime(n.Year, n.Month, Math.Min(day, DateTime.DaysInMonth(n.Year, n.Month)));
    }

    public void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var raw = JsonSerializer.Deserialize<Dictionary<string, long[]>>(File.ReadAllText(FilePath));
            if (raw == null) return;
            // Buckets older than 400 days are dropped at load, so history never outgrows this
            // window on disk.
            var cutoff = DateTime.Today.AddDays(-400);   // a year + cycle overlap; never need older
            lock (_lock)
                foreach (var (k, v) in raw)
                    if (v.Length >= 2 && DateTime.TryParseExact(k, KeyFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var h) && h >= cutoff)
                    {
                        var b = new long[4];
                        // Shorter arrays leave the LAN slots at zero, and extra elements beyond
                        // four are ignored.
                        Array.Copy(v, b, Math.Min(4, v.Length));   // tolerate pre-LAN 2-element buckets
                        _hours[h] = b;
                    }
        }
        catch { }
    }

    public void Save()
    {
        try
        {
            Dictionary<string, long[]> snap;
            // The arrays are cloned under the lock so serialization never sees an Add in progress.
            lock (_lock) snap = _hours.ToDictionary(kv => kv.Key.ToString(KeyFormat, CultureInfo.InvariantCulture), kv => (long[])kv.Value.Clone());
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(snap));
            // Writing to a temp file first means a crash mid-write leaves the previous usage.json
            // intact.
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }
}
