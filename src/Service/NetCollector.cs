/*
 * Listens to kernel TCP and UDP send and receive events through an ETW session, classifies each
 * packet by its source and destination addresses, and adds its bytes to per-class totals and
 * per-process counters. Start opens the session and runs event processing on a background thread
 * that calls Add. Snapshot copies the counters under the same lock Add uses, and Dispose stops the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using ValroRio.Core;

namespace ValroRio.Service {
/// <summary>
/// Conta os bytes dos pacotes no kernel do Windows (ETW) e classifica tudo na hora em que chega.
/// O painel nunca soma a rede local no "internet".
/// </summary>
public sealed class NetCollector : IDisposable {
    public const string SessionName = "ValroRio-Net";

    private readonly NetClassifier _classifier = new NetClassifier();
    /// <summary>
    /// Random 12-character tag created per instance and included in every snapshot, identifying
    /// which collector run the counters come from.
    /// </summary>
    private readonly string _boot = Guid.NewGuid().ToString("N")[..12];
    private readonly object _lock = new object();
    private readonly long[] _totals = new long[AppSlot.Count];
    private readonly Dictionary<string, long[]> _apps = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, (string name, long validUntil)> _pidNames
        = new Dictionary<int, (string, long)>();
    private long _events;
    private TraceEventSession? _session;
    private Thread? _thread;

    public void Start() {
        // StopOnDispose makes disposing the session also stop the kernel ETW session it created.
        _session = new TraceEventSession(SessionName, TraceEventSessionOptions.Create) { StopOnDispose = true };
        _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);

        var k = _session.Source.Kernel;
        k.TcpIpRecv += d => Add(d.ProcessID, d.saddr, d.daddr, d.size, true);
        k.TcpIpSend += d => Add(d.ProcessID, d.saddr, d.daddr, d.size, false);
        k.TcpIpRecvIPV6 += d => Add(d.ProcessID, d.saddr, d.daddr, d.size, true);
        k.TcpIpSendIPV6 += d => Add(d.ProcessID, d.saddr, d.daddr, d.size, false);
        k.UdpIpRecv += d => Add(d.ProcessID, d.saddr, d.daddr, d.size, true);
        k.UdpIpSend += d => Add(d.ProcessID, d.saddr, d.daddr, d.size, false);
        k.UdpIpRecvIPV6 += d => Add(d.ProcessID, d.saddr, d.daddr, d.size, true);
        k.UdpIpSendIPV6 += d => Add(d.ProcessID, d.saddr, d.daddr, d.size, false);

        var session = _session;
        // Process blocks while the session runs; any exception it throws is swallowed and simply
        // ends the thread.
        _thread = new Thread(() => { try { session.Source.Process(); } catch { } }) {
            IsBackground = true, Name = "ValroRio ETW"
        };
        _thread.Start();
    }

    private void Add(int pid, IPAddress source, IPAddress destination, int size, bool rx) {
        // Every event is counted, including empty ones and ones whose class has no slot, so
        // _events can exceed the number of packets added to the totals.
        Interlocked.Increment(ref _events);
        if (size <= 0) {
            return;
        }

        var klass = _classifier.Classify(source, destination);
        var idx = klass switch {
            NetClass.Lan => rx ? AppSlot.LanRx : AppSlot.LanTx,
            NetClass.Private => rx ? AppSlot.PrivRx : AppSlot.PrivTx,
            NetClass.Internet => rx ? AppSlot.InetRx : AppSlot.InetTx,
            _ => -1,
        };
        if (idx < 0) {
            return;
        }

        var app = ProcessName(pid);
        lock (_lock) {
            _totals[idx] += size;
            if (!_apps.TryGetValue(app, out var c)) {
                _apps[app] = c = new long[AppSlot.Count];
            }
            c[idx] += size;
        }
    }

    // o nome do processo nasce sob demanda e dura um minuto
    private string ProcessName(int pid) {
        // Ids 0 and 4 get fixed labels without a process lookup.
        if (pid == 0) {
            return "Sistema (ocioso)";
        }
        if (pid == 4) {
            return "Sistema (Windows)";
        }
        var now = Environment.TickCount64;
        // Cached names last 60 seconds by TickCount64: a name fetched at tick 1000 is reused until
        // tick 61000 and then looked up again.
        if (_pidNames.TryGetValue(pid, out var hit) && hit.validUntil > now) {
            return hit.name;
        }
        string name;
        try {
            using var p = Process.GetProcessById(pid);
            name = p.ProcessName;
        }
        catch {
            // A process that has exited or cannot be opened is recorded by its id, for example
            // "pid 1234", and cached like a real name.
            name = $"pid {pid}";
        }
        _pidNames[pid] = (name, now + 60_000);
        // Past 4096 entries only expired names are pruned, so the map stays above that size while
        // all its entries are fresh.
        if (_pidNames.Count > 4096) {
            foreach (var key in _pidNames.Where(kv => kv.Value.validUntil <= now).Select(kv => kv.Key).ToList()) {
                _pidNames.Remove(key);
            }
        }
        return name;
    }

    public NetSnapshot Snapshot() {
        lock (_lock) {
            return new NetSnapshot(_boot,
                _totals[AppSlot.LanRx], _totals[AppSlot.LanTx], _totals[AppSlot.PrivRx], _totals[AppSlot.PrivTx],
                _totals[AppSlot.InetRx], _totals[AppSlot.InetTx],
                Interlocked.Read(ref _events),
                _apps.ToDictionary(kv => kv.Key, kv => (long[])kv.Value.Clone()));
        }
    }

    public void Dispose() {
        try { _session?.Dispose(); } catch { }
        _session = null;
    }
}
}
