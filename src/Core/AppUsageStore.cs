/*
 * Turns successive snapshots of cumulative per-application byte counters into daily
 * per-application totals and current rates. Feed diffs each snapshot against the previous one and
 * adds the deltas to a per-day map, Rows and TopApps read those totals, and Load and Save persist
 * the map as JSON. One lock guards all state so feeding, reading and saving can run on different
 * threads.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace ValroRio.Core;

// Uygulama başına günlük 4 toplam: wan↓,wan↑,lan↓,lan↑.
public sealed class AppUsageStore
{
    private const string KeyFormat = "yyyy-MM-dd";
    private readonly object _lock = new();
    /// <summary>
    /// Keys are dates at midnight; every array has length 4 because Feed creates them that way and
    /// Load drops other lengths.
    /// </summary>
    private readonly Dictionary<DateTime, Dictionary<string, long[]>> _days = new();
    /// <summary>
    /// Holds only apps with internet traffic in the latest Feed step; each step clears it first.
    /// </summary>
    private readonly Dictionary<string, (double Down, double Up)> _rates = new(StringComparer.OrdinalIgnoreCase);
    private NetSnapshot? _prev;
    private DateTime _prevTime;

    private static string FilePath => Path.Combine(AppSettings.DataDir, "apps.json");

    public bool HasData { get; private set; }

    public void Feed(NetSnapshot snap, DateTime now, bool privateAsLan)
    {
        lock (_lock)
        {
            if (snap?.Apps == null) { _prev = null; _rates.Clear(); HasData = false; return; }
            HasData = true;

            // A change of Boot means the counters restarted, so diffing against the old snapshot
            // would give meaningless deltas.
            if (_prev?.Apps == null || _prev.Boot != snap.Boot)
            {
                // ilk örnek ya da yeni boot → bu adımı boşa geçirip sıfırdan al
                _prev = snap; _prevTime = now; return;
            }

            // Floored at 0.2 s so equal or reversed timestamps cannot divide by zero or give
            // negative rates.
            var elapsed = Math.Max(0.2, (now - _prevTime).TotalSeconds);
            // The whole step is credited to the date of now, so traffic just before midnight can
            // land on the next day.
            if (!_days.TryGetValue(now.Date, out var day))
                _days[now.Date] = day = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
            _rates.Clear();

            foreach (var (name, cur) in snap.Apps)
            {
                var old = _prev.Apps.TryGetValue(name, out var o) ? o : null;
                // An app absent from the previous snapshot counts its full counter; a counter that
                // went down counts as zero.
                long D(int i) => Math.Max(0, cur[i] - (old?[i] ?? 0));

                // private bacakları ayara göre LAN'a ya da internete sayılır
                var wan = D(AppSlot.InetRx);
                var wup = D(AppSlot.InetTx);
                var lan = D(AppSlot.LanRx);
                var lup = D(AppSlot.LanTx);
                if (privateAsLan) { lan += D(AppSlot.PrivRx); lup += D(AppSlot.PrivTx); }
                else { wan += D(AppSlot.PrivRx); wup += D(AppSlot.PrivTx); }

                if (wan + wup + lan + lup == 0) continue;
                if (!day.TryGetValue(name, out var t)) day[name] = t = new long[4];
                t[0] += wan;
                t[1] += wup;
                t[2] += lan;
                t[3] += lup;
                // Rate is this step's bytes over elapsed seconds, e.g. 3,000,000 internet bytes in
                // 2 s gives 1,500,000; LAN-only apps get no rate.
                if (wan + wup > 0) _rates[name] = (wan / elapsed, wup / elapsed);
            }

            _prev = snap;
            _prevTime = now;
        }
    }

    public List<AppUsageRow> Rows(DateTime periodStart)
    {
        lock (_lock)
        {
            var today = DateTime.Today;
            _days.TryGetValue(today, out var todayMap);

            var period = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var (d, map) in _days)
                if (d >= periodStart.Date)
                    foreach (var (n, v) in map)
                    {
                        period[n] = period.GetValueOrDefault(n) + v[0] + v[1];
                    }

            // The union lets an app with a live rate appear even without a total inside the
            // period.
            return period.Keys.Union(_rates.Keys, StringComparer.OrdinalIgnoreCase).Select(n =>
            {
                var rate = _rates.GetValueOrDefault(n);
                // Today's figures use DateTime.Today, while Feed files data under the date of the
                // now it was given.
                long[]? t = null; todayMap?.TryGetValue(n, out t);
                long tWan = t == null ? 0 : t[0] + t[1];
                long tLan = t == null ? 0 : t[2] + t[3];
                return new AppUsageRow(n, rate.Down, rate.Up, tWan, period.GetValueOrDefault(n), tLan);
            })
                .OrderByDescending(r => r.DownBps + r.UpBps)
                .ThenByDescending(r => r.PeriodInternet)
                .ToList();
        }
    }

    public Dictionary<string, long> TopApps(DateTime from, int max)
    {
        lock (_lock)
        {
            var acc = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var (d, map) in _days)
                if (d >= from.Date)
                    foreach (var (n, v) in map)
                    {
                        acc[n] = acc.GetValueOrDefault(n) + v[0] + v[1];
                    }
            // Ranks by internet bytes since from; a max of zero or less yields an empty result.
            return acc.OrderByDescending(kv => kv.Value).Take(max).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }

    // ---- Persist: gün × {uygulama: [wanD,wanU,lanD,lanU]} — son 90 gün ----
    public void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var saved = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, long[]>>>(File.ReadAllText(FilePath));
            if (saved == null) return;
            // Keys that are not exact yyyy-MM-dd dates are skipped, and a loaded day replaces any
            // in-memory day with the same date.
            var cutoff = DateTime.Today.AddDays(-90);
            lock (_lock)
                foreach (var (k, map) in saved)
                    if (DateTime.TryParseExact(k, KeyFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) && d >= cutoff)
                        _days[d] = new Dictionary<string, long[]>(map.Where(kv => kv.Value.Length == 4),
                                                                 StringComparer.OrdinalIgnoreCase);
        }
        catch { }
    }

    public void Save()
    {
        try
        {
            Dictionary<string, Dictionary<string, long[]>> snapshot;
            // The map and each array are copied under the lock so serialization and disk writes
            // happen outside it without racing Feed.
            lock (_lock)
                snapshot = _days.ToDictionary(kv => kv.Key.ToString(KeyFormat, System.Globalization.CultureInfo.InvariantCulture),
                                              kv => kv.Value.ToDictionary(x => x.Key, x => (long[])x.Value.Clone()));
            // Writing a temporary file and moving it over the target keeps the old file intact if
            // writing fails midway.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(snapshot));
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }
}

public sealed record AppUsageRow(string Name, double DownBps, double UpBps, long TodayInternet, long PeriodInternet, long TodayLan)
{
    public string DownText => Format.Bits(DownBps);
    public string UpText => Format.Bits(UpBps);
    public string TodayText => Format.Bytes(TodayInternet);
    public string PeriodText => Format.Bytes(PeriodInternet);
    /// <summary>
    /// Shows a dash instead of a zero byte count when the app had no LAN traffic today.
    /// </summary>
    public string LanText => TodayLan == 0 ? "—" : Format.Bytes(TodayLan);
}
