/*
 * Samples adapter traffic once per second on a thread-pool timer and raises Sampled with download
 * and upload byte counts and rates, split into LAN and non-LAN parts. Each tick reads
 * per-interface counters through ReadInterfaces and records the result as a Pending entry. When
 * Service supplies a snapshot, LanDelta's byte deltas are spread over the queued entries oldest
 * first. An entry is settled once more than SettleTicks entries are queued. Without a snapshot,
 * queued entries and the current tick are settled at once with no split. All shared state is
 * guarded by _lock.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace ValroRio.Core;

/// <summary>Adapter-wide bandwidth sampler: emits one sample per
/// second at the settle point after ingesting the snapshot promised at each prior tick
/// (at most 2 ticks late). Without a service client the sample is emitted at
/// the tick itself.</summary>
public sealed class BandwidthMonitor : IDisposable
{
    /// <summary>Scale applied to the service's LAN byte deltas; a best-effort estimate.</summary>
    private const double HeaderFactor = 1.04;

    /// <summary>
    /// Holds the last raw counters per interface Id; an interface seen for the first time adds
    /// zero, and the AdapterId setter clears it so a changed scope starts from fresh baselines
    /// rather than a jump.
    /// </summary>
    private readonly Dictionary<string, (long InU, long OutU, long InN, long OutN)> _last = [];
    private readonly List<Pending> _pending = [];
    private readonly Stopwatch _clock = new();
    private readonly object _lock = new();
    private System.Threading.Timer? _timer;
    private string? _adapterId;
    private NetSnapshot? _prevSnap;
    /// <summary>
    /// LAN bytes that no pending tick had room for, carried into the next tick's Assign and capped
    /// at that tick's own LAN delta so the carry cannot build up across ticks.
    /// </summary>
    private long _aheadRx, _aheadTx;
    private const int SettleTicks = 2;

    public event Action<BandwidthSample>? Sampled;

    public string? AdapterId
    {
        get => _adapterId;
        set { lock (_lock) { _adapterId = value; _last.Clear(); } }
    }

    /// <summary>null = no LAN split, ticks emit directly.</summary>
    public NetServiceClient? Service { get; set; }
    public bool PrivateAsLan { get; set; }

    private static readonly string[] VirtualHints =
    [
        "virtual", "hyper-v", "vmware", "virtualbox", "pseudo", "tap-", "wan miniport",
        "bluetooth", "loopback", "vpn", "wireguard", "tunnel", "npcap", "teredo", "isatap"
    ];

    /// <summary>
    /// Loopback and tunnel types are rejected first; any other adapter is rejected when its name
    /// plus description contains a hint, ignoring case, e.g. "Hyper-V Virtual Ethernet Adapter"
    /// matches "hyper-v".
    /// </summary>
    public static bool IsPhysicalLike(NetworkInterface n)
    {
        if (n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            return false;
        var name = n.Name + " " + n.Description;
        return !VirtualHints.Any(h => name.Contains(h, StringComparison.OrdinalIgnoreCase));
    }

    public void Start()
    {
        _clock.Start();
        // Due time 0 fires the first tick at once, so its elapsed time is near zero and Tick
        // substitutes one second.
        _timer = new System.Threading.Timer(_ => Tick(), null, 0, 1000);
    }

    private sealed class Pending(DateTime time, double secs, long rx, long tx)
    {
        public DateTime Time = time;
        public double Secs = secs;
        public long Rx = rx, Tx = tx;
        public long LanRx, LanTx;
    }

    private void Tick()
    {
        List<BandwidthSample> outSamples = [];
        lock (_lock)
        {
            var elapsed = _clock.Elapsed.TotalSeconds;
            _clock.Restart();
            // Without this, a near-zero window such as the first tick would make the rates in
            // Settle huge.
            if (elapsed < 0.2) elapsed = 1.0;
            var (inU, outU, inN, outN) = ReadInterfaces();
            long rx = inU + inN, tx = outU + outN;

            var snap = Service?.Latest;
            // Non-unicast deltas count as LAN from the start; Assign only adds service LAN bytes
            // on top of them.
            var thisTick = new Pending(DateTime.Now, elapsed, rx, tx) { LanRx = inN, LanTx = outN };
            if (snap is null)
            {
                foreach (var p in _pending) outSamples.Add(Settle(p, null));
                // Dropping _prevSnap makes the next snapshot a fresh baseline, so bytes from the
                // gap are not credited as LAN.
                _pending.Clear(); _prevSnap = null; _aheadRx = _aheadTx = 0;
                outSamples.Add(Settle(thisTick, null));
            }
            else
            {
                _pending.Add(thisTick);
                var (lrx, ltx) = LanDelta(snap);
                // Example: pending A has 900 bytes of room and B has 500; lrx 1600 fills A, then
                // B, and returns 200, which becomes the carry because it does not exceed lrx.
                _aheadRx = Math.Min(Assign(lrx + _aheadRx, true), lrx);
                _aheadTx = Math.Min(Assign(ltx + _aheadTx, false), ltx);
                // With SettleTicks 2, entry A is emitted on the tick that queues C, so each entry
                // gets two later snapshots to fill it.
                while (_pending.Count > SettleTicks) { outSamples.Add(Settle(_pending[0], snap)); _pending.RemoveAt(0); }
            }
        }
        // Handlers run after _lock is released, so they cannot stall the next tick or the
        // AdapterId setter.
        foreach (var s in outSamples) Sampled?.Invoke(s);
    }

    private long Assign(long lan, bool rx)
    {
        foreach (var p in _pending)
        {
            if (lan <= 0) break;
            // Room is the entry's total minus what is already marked LAN, so LanRx never exceeds
            // Rx and a settled non-LAN count is never negative.
            var cap = Math.Min(rx ? p.Rx - p.LanRx : p.Tx - p.LanTx, lan);
            if (cap > 0) { if (rx) p.LanRx += cap; else p.LanTx += cap; lan -= cap; }
        }
        return Math.Max(0, lan);
    }

    private static BandwidthSample Settle(Pending p, NetSnapshot? snap)
    {
        // Example: Rx 3000, LanRx 1000, Secs 1.0 gives 2000 non-LAN bytes and 2000 bytes/s.
        long total = p.Rx - p.LanRx, totalUp = p.Tx - p.LanTx;
        return new BandwidthSample(p.Time,
            total / p.Secs, totalUp / p.Secs,
            total, totalUp,
            p.LanRx / p.Secs, p.LanTx / p.Secs, p.LanRx, p.LanTx,
            snap is not null, snap);
    }

    private (long InU, long OutU, long InN, long OutN) ReadInterfaces()
    {
        long inU = 0, outU = 0, inN = 0, outN = 0;
        List<IfInfo> ifs;
        try { ifs = IfTable.Read(); }
        catch { return (0, 0, 0, 0); }
        // The manual pick confines BOTH dimensions to that adapter: total and split share one scope.
        Guid? pinned = _adapterId is not null && Guid.TryParse(_adapterId, out var g) ? g : null;
        foreach (var inter in ifs)
        {
            // A GUID-parsable AdapterId counts only that interface; otherwise
            // IfTable.IsAutoCounted decides which interfaces are summed.
            if (pinned is { } id ? inter.Id != id : !IfTable.IsAutoCounted(inter)) continue;
            var key = inter.Id.ToString();
            var cur = (InU: (long)inter.InUcast, OutU: (long)inter.OutUcast, InN: (long)inter.InNonUcast, OutN: (long)inter.OutNonUcast);
            if (_last.TryGetValue(key, out var prev))
            {
                // A counter that went down, as after a reset, adds nothing this tick, and the new
                // value becomes the baseline.
                if (cur.InU >= prev.InU) inU += cur.InU - prev.InU;
                if (cur.OutU >= prev.OutU) outU += cur.OutU - prev.OutU;
                if (cur.InN >= prev.InN) inN += cur.InN - prev.InN;
                if (cur.OutN >= prev.OutN) outN += cur.OutN - prev.OutN;
            }
            _last[key] = cur;
        }
        return (inU, outU, inN, outN);
    }

    private (long Rx, long Tx) LanDelta(NetSnapshot snap)
    {
        long rx = 0, tx = 0;
        // A first snapshot, or one whose Boot differs from the previous one, yields zero, since
        // its counters cannot be subtracted from older ones.
        if (_prevSnap is not null && _prevSnap.Boot == snap.Boot)
        {
            rx = snap.LanRx - _prevSnap.LanRx;
            tx = snap.LanTx - _prevSnap.LanTx;
            if (PrivateAsLan)   // opt-in only
            {
                rx += snap.PrivRx - _prevSnap.PrivRx;
                tx += snap.PrivTx - _prevSnap.PrivTx;
            }
        }
        _prevSnap = snap;
        // Negative deltas are clamped to zero before scaling; 1000 LAN bytes become 1040.
        return ((long)(Math.Max(0, rx) * HeaderFactor), (long)(Math.Max(0, tx) * HeaderFactor));
    }

    public void Dispose() => _timer?.Dispose();
}
