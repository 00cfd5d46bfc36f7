/*
 * Samples three network points about once a second (the home gateway, the first router beyond it
 * and a public host) and keeps per-minute counts for seven days. RunAsync rediscovers targets when
 * needed, probes all three concurrently and passes the results to Record. Record updates the
 * minute buckets and a three-sample window that opens and closes outages. Each closed outage is
 * classified by which nearer point also failed, stored, and raised through Outage. Load and Save
 * persist the minutes and events as JSON, and every shared collection is touched only under _lock.
 */
using System.Text.Json;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValroRio.Core;

/// <summary>Background ICMP monitor that remembers the last week and tells, when a path stops
/// answering, WHERE the connection went down.</summary>
public sealed class StabilityMonitor
{
    /// <summary>
    /// Shape of the JSON file, with minute keys stored as invariant "yyyy-MM-ddTHH:mm" strings.
    /// </summary>
    private sealed record Stored(Dictionary<string, StabilityMinute> Minutes,
                                 List<StabilityEvent> Events);

    /// <summary>
    /// Indices into every three-element array here: _targets, _last, the failed flags and the
    /// StabilityMinute counters.
    /// </summary>
    public const int Gateway = 0, Provider = 1, Internet = 2;
    /// <summary>
    /// Display labels, in the same order as the index constants.
    /// </summary>
    public static readonly string[] Names = ["Roteador", "Provedor", "Internet"];

    /// <summary>
    /// Raised after the lock is released, once per closed outage, on whichever thread called
    /// Record.
    /// </summary>
    public event Action<StabilityEvent>? Outage;

    public bool Running { get; private set; }
    public string TargetText(int i) => _targets[i]?.ToString() ?? "—";
    public int? LastRtt(int i) => _last[i];
    public bool HasTarget(int i) => _targets[i] != null;

    private static string FilePath => Path.Combine(AppSettings.DataDir, "stability.json");

    /// <summary>
    /// Any address change forces target rediscovery at the start of the next probing cycle.
    /// </summary>
    public StabilityMonitor()
        => NetworkChange.NetworkAddressChanged += (_, _) => _targetsDirty = true;

    // Public hosts probed for the Internet point, alternating every second.
    private static readonly IPAddress[] InternetTargets =
        [IPAddress.Parse("1.1.1.1"), IPAddress.Parse("8.8.8.8")];

    private readonly object _lock = new();
    /// <summary>
    /// Sorted by minute, so Prune can remove from the front to drop the oldest entries.
    /// </summary>
    private readonly SortedDictionary<DateTime, StabilityMinute> _minutes = new();
    private readonly List<StabilityEvent> _events = [];
    private readonly IPAddress?[] _targets = new IPAddress?[3];
    private readonly int?[] _last = new int?[3];
    /// <summary>
    /// Failure flags for the last three recorded samples, used to detect an outage opening.
    /// </summary>
    private readonly Queue<bool[]> _window = new();
    /// <summary>
    /// Every sample of the current outage, including the three opening ones and the closing
    /// successes; Classify keeps only those where the Internet failed.
    /// </summary>
    private readonly List<bool[]> _outageSeconds = [];
    private DateTime? _outageStart;
    /// <summary>
    /// Consecutive samples since the Internet last failed during an outage; three of them close it.
    /// </summary>
    private int _okStreak;
    /// <summary>
    /// Volatile because the network-change handler sets it from another thread.
    /// </summary>
    private volatile bool _targetsDirty = true;

    /// <summary>
    /// Returns a copy, newest first, so callers can iterate without holding the lock.
    /// </summary>
    public List<StabilityEvent> Events
    { get { lock (_lock) return _events.OrderByDescending(e => e.Start).ToList(); } }

    public List<(DateTime Minute, StabilityMinute S)> Minutes(DateTime from)
    {
        lock (_lock)
            return _minutes.Where(kv => kv.Key >= from)
                           .Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>Headline numbers over a range (a minute, or any span just above it, like 90 s).</summary>
    public StabilitySummary Summary(int point, DateTime from)
    {
        // Replies are sent minus lost, so the average divides the RTT sum by replies only, and it
        // is null when nothing answered.
        int sent = 0, lost = 0, hi = 0;
        long sum = 0;
        lock (_lock)
            foreach (var (min, s) in _minutes)
            {
                if (min < from) continue;
                sent += s.Sent[point];
                lost += s.Lost[point];
                sum += s.RttSum[point];
                hi = Math.Max(hi, s.RttMax[point]);
            }

        int inTime = sent - lost;
        return new(sent, lost, inTime > 0 ? (double)sum / inTime : null, hi);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        Running = true;
        long tick = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var started = DateTime.Now;
                // _targetsAt starts at DateTime.MinValue, so the age check alone would also
                // trigger discovery on the first cycle.
                if (_targetsDirty || (DateTime.Now - _targetsAt).TotalMinutes > 10)
                    await FindTargetsAsync();
                // Alternates the two public hosts by tick parity: even ticks use the first, odd
                // ticks the second.
                _targets[Internet] = InternetTargets[tick++ % 2];

                // Points without a target get an Error result without probing. Record still counts
                // that as a loss for the gateway and skips it for the other two points.
                var results = await Task.WhenAll(Enumerable.Range(0, 3).Select(i =>
                    _targets[i] is { } ip
                        ? Icmp.ProbeAsync(ip, 64, 1000)
                        : Task.FromResult(new ProbeResult(ProbeStatus.Error, null, 0)))
                    .ToArray());

                Record(started, results);

                // Subtracts the cycle's own duration to keep about one sample per second. A cycle
                // over 1000 ms runs the next one at once. Cancellation during the delay throws and
                // ends the loop quietly.
                int remaining = 1000 - (int)(DateTime.Now - started).TotalMilliseconds;
                if (remaining > 0) await Task.Delay(remaining, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally { Running = false; }
    }

    private DateTime _targetsAt;

    /// <summary>Gateway: the real default gateway. Provider: the first router beyond it. The
    /// Internet entry rotates over fixed public hosts, so it isn't discovered here.</summary>
    private async Task FindTargetsAsync()
    {
        // Cleared first, so an address change that arrives during discovery schedules another
        // pass.
        _targetsDirty = false;
        _targetsAt = DateTime.Now;
        _targets[Gateway] = DefaultGateway();
        // The provider stays null when there is no gateway or the trace fails.
        _targets[Provider] = null;
        if (_targets[Gateway] == null) return;

        try
        {
            var hops = await Icmp.TraceAsync(InternetTargets[1], 6, 1000);
            // Skips the first hop and takes the first TtlExpired hop whose address differs from
            // the gateway.
            _targets[Provider] = hops
                .Skip(1)
                .Where(h => h.From is { } f && !f.Equals(_targets[Gateway])
                            && h.Status == ProbeStatus.TtlExpired)
                .Select(h => h.From).FirstOrDefault();
        }
        catch { }
    }

    public static IPAddress? DefaultGateway()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork
                                     && !a.Equals(IPAddress.Any));
        }
        catch { return null; }
    }

    // ---------- recording & event detection ----------

    internal void Record(DateTime when, ProbeResult[] r)
    {
        // Truncates to the minute, so every sample within that minute lands in one bucket.
        var key = new DateTime(when.Year, when.Month, when.Day, when.Hour, when.Minute, 0);

        var failed = new bool[3];
        StabilityEvent? ended = null;
        lock (_lock)
        {
            if (!_minutes.TryGetValue(key, out var minute))
                _minutes[key] = minute = new StabilityMinute();

            for (int i = 0; i < 3; i++)
            {
                // The gateway is always counted, so a missing gateway shows up as losses.
                if (_targets[i] == null && i != Gateway) { _last[i] = null; continue; }

                bool ok = r[i].Status == ProbeStatus.Reply;
                minute.Sent[i]++;
                if (ok)
                {
                    minute.RttSum[i] += r[i].RttMs;
                    minute.RttMax[i] = Math.Max(minute.RttMax[i], r[i].RttMs);
                    _last[i] = r[i].RttMs;
                }
                else
                {
                    minute.Lost[i]++;
                    _last[i] = null;
                    failed[i] = true;
                }
            }

            _window.Enqueue(failed);
            while (_window.Count > 3) _window.Dequeue();

            if (_outageStart is null)
            {
                // Opening: a full window with the Internet failing every second.
                if (_window.Count == 3 && _window.All(x => x[Internet]))
                {
                    // Dates the start to the first of the three failing samples; for failures at
                    // 10, 11 and 12 s, it is 10 s.
                    _outageStart = when.AddSeconds(-2);
                    _outageSeconds.Clear();
                    _outageSeconds.AddRange(_window);
                    _okStreak = 0;
                }
            }
            else
            {
                _outageSeconds.Add(failed);
                // Any Internet failure resets the streak. After a last failure at 19 s and
                // successes at 20, 21 and 22 s, the end is 22 − 3 = 19 s.
                _okStreak = failed[Internet] ? 0 : _okStreak + 1;
                if (_okStreak >= 3)
                {
                    ended = Classify(_outageStart.Value, when.AddSeconds(-3));
                    _events.Add(ended);
                    _outageStart = null;
                }
            }

            Prune(when);
        }

        // Fired outside the lock so handlers can call back into the monitor.
        if (ended != null) Outage?.Invoke(ended);
    }

    private StabilityEvent Classify(DateTime start, DateTime end)
    {
        // Only seconds where the Internet failed count. For example, 10 such seconds with 6
        // gateway failures give 0.6, which blames the local network.
        var cut = _outageSeconds.Where(s => s[Internet]).ToList();
        double frac(int i) => cut.Count == 0 ? 0.0
                              : (double)cut.Count(s => s[i]) / cut.Count;

        string blame;
        string detail;
        // Checked nearest point first and using the targets at classification time. A missing
        // gateway always blames the local network, and a missing provider skips the provider
        // branch.
        if (_targets[Gateway] == null || frac(Gateway) >= 0.6)
        {
            blame = "Wi-Fi / roteador";
            detail = "O computador também perdeu contato com o roteador: "
                   + "problema no Wi-Fi, no cabo ou no roteador da casa.";
        }
        else if (_targets[Provider] != null && frac(Provider) >= 0.6)
        {
            blame = "Rede do provedor";
            detail = "O roteador respondia, mas o primeiro equipamento do provedor não: "
                   + "falha no acesso (fibra/ONT ou rede do provedor).";
        }
        else
        {
            blame = "Internet (além do provedor)";
            detail = "Roteador e provedor respondiam, mas a internet não: "
                   + "problema mais adiante (operadora de trânsito ou destino).";
        }

        return new StabilityEvent(start, end, blame, detail);
    }

    private void Prune(DateTime now)
    {
        // Minutes and events older than seven days are dropped, judged by minute key and event
        // start.
        var cutoff = now.AddDays(-7);
        while (_minutes.Count > 0 && _minutes.First().Key < cutoff)
            _minutes.Remove(_minutes.First().Key);
        _events.RemoveAll(e => e.Start < cutoff);
    }

    // ---------- persistence ----------

    public void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var data = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
            if (data == null) return;
            lock (_lock)
            {
                // Entries are merged into the current data; keys that don't parse are skipped. Any
                // read or parse failure leaves memory unchanged, apart from entries already added.
                foreach (var (k, v) in data.Minutes)
                    if (DateTime.TryParseExact(k, "yyyy-MM-ddTHH:mm",
                                               System.Globalization.CultureInfo.InvariantCulture,
                                               System.Globalization.DateTimeStyles.None, out var t))
                        _minutes[t] = v;
                _events.AddRange(data.Events);
                Prune(DateTime.Now);
            }
        }
        catch { }
    }

    public void Save()
    {
        try
        {
            Stored data;
            // Snapshot under the lock; the file work happens outside it.
            lock (_lock)
                data = new Stored(_minutes.ToDictionary(
                        kv => kv.Key.ToString("yyyy-MM-ddTHH:mm",
                                              System.Globalization.CultureInfo.InvariantCulture),
                        kv => kv.Value),
                    _events.ToList());

            // Writes a temporary file and then replaces the real one, so an interrupted write
            // leaves the previous file intact.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    // ---------- demo data ----------

    /// <summary>Seeds a day of believable minutes with two outages, for packaging or a
    /// first screenshot — the monitor itself is the only thing that collects real ones.</summary>
    public void InjectDemo()
    {
        // A fixed seed makes the generated numbers the same on every run.
        var rng = new Random(11);
        var now = DateTime.Now;
        var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0)
                        .AddHours(-24);

        lock (_lock)
        {
            for (var t = start; t <= now; t = t.AddMinutes(1))
            {
                var m = new StabilityMinute();
                for (int i = 0; i < 3; i++)
                {
                    // 60 probes per minute, matching one sample per second. RttSum is 60 times a
                    // base of 2, 5 or 12 ms plus up to 3 ms.
                    m.Sent[i] = 60;
                    double baseMs = i switch { Gateway => 2, Provider => 5, _ => 12 };
                    m.RttSum[i] = (long)(60 * (baseMs + rng.NextDouble() * 3));
                    m.RttMax[i] = (int)(baseMs + rng.Next(5, 40));
                }

                // Minutes 301–303 lose all three points and minutes 901–911 lose provider and
                // Internet, matching the two events added below. Every 97th minute, including
                // minute 0, loses 2 Internet probes.
                int idx = (int)(t - start).TotalMinutes;
                if (idx is > 300 and < 304)          // gateway + provider gone
                { m.Lost[Gateway] = 40; m.Lost[Provider] = 40; m.Lost[Internet] = 40; }
                if (idx is > 900 and < 912)          // provider gone
                { m.Lost[Provider] = 50; m.Lost[Internet] = 50; }
                if (idx % 97 == 0)
                    m.Lost[Internet] = 2;
                _minutes[t] = m;
            }

            _events.Add(new StabilityEvent(start.AddMinutes(301), start.AddMinutes(303),
                "Wi-Fi / roteador", "O computador também perdeu contato com o roteador."));
            _events.Add(new StabilityEvent(start.AddMinutes(901), start.AddMinutes(911),
                "Rede do provedor", "O roteador respondia, mas o provedor não."));
            // Filling the targets and last RTTs makes HasTarget and LastRtt report all three
            // points as present.
            _targets[Gateway] = IPAddress.Parse("192.168.4.1");
            _targets[Provider] = IPAddress.Parse("10.247.247.1");
            _targets[Internet] = InternetTargets[0];
            _last[Gateway] = 2; _last[Provider] = 5; _last[Internet] = 13;
        }
    }
}

/// <summary>
/// Byte-style counters split into downstream and upstream, for the outside link and the LAN, with
/// summed totals.
/// </summary>
public readonly record struct UsageTotals(long Down, long Up, long LanDown, long LanUp)
{
    public long Total => Down + Up;
    public long LanTotal => LanDown + LanUp;
}
