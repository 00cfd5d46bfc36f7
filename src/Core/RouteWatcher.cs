/*
 * Keeps a list of targets and, until ct is cancelled, traces the path to each one in turn and then
 * waits an interval that CheckNow can cut short. Each trace is compared with the target's stored
 * state. The first completed trace becomes the baseline, and a switch between answering and not
 * answering is reported at once. A different hop list replaces the stored path only when the next
 * answered check sees it again. Gateway changes force an early pass, and every event goes
 * newest-first into Events, into a rotating log file and, when flagged, out through Alert.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace ValroRio.Core;

/// <summary>
/// Monitora destinos e avisa quando ficam fora do ar, quando o gateway muda e quando o
/// caminho (saltos) muda, comparando as idas entre si (mudança só conta quando confirmada
/// em duas checagens).
/// </summary>
public sealed class RouteWatcher
{
    /// <summary>
    /// Cancelling this source ends the current wait early. A CheckNow during a pass also makes the
    /// following wait end at once, because the token is already cancelled.
    /// </summary>
    private CancellationTokenSource _wake = new();
    private SynchronizationContext? _ui;

    public ObservableCollection<RouteTarget> Targets { get; } = [];
    public ObservableCollection<RouteEvent> Events { get; } = [];   // mais recente primeiro
    public int IntervalSec { get; set; } = 60;
    public string Gateways { get; private set; } = "";

    public event Action<RouteEvent>? Alert;

    public static string LogPath => Path.Combine(AppSettings.DataDir, "rotas.log");

    public void SetTargets(IEnumerable<string> names)
    {
        Targets.Clear();
        foreach (var n in names) Targets.Add(new RouteTarget(n));
    }

    public bool AddTarget(string name)
    {
        if (Targets.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))) return false;
        Targets.Add(new RouteTarget(name));
        CheckNow();
        return true;
    }
    public void RemoveTarget(RouteTarget t) => Targets.Remove(t);

    public void CheckNow() => _wake.Cancel();

    public async Task RunAsync(CancellationToken ct)
    {
        _ui = SynchronizationContext.Current;
        Gateways = CurrentGateways();
        AddEvent("—", "Início", "Monitor iniciado. Gateway: " + Or(Gateways), false);

        NetworkChange.NetworkAddressChanged += (_, _) => Post(CheckGateway);
        NetworkChange.NetworkAvailabilityChanged += (_, e) => Post(() => AddEvent("—", "Rede", e.IsAvailable ? "Conexão de rede disponível" : "Conexão de rede perdida", true));

        while (!ct.IsCancellationRequested)
        {
            // Iterates over a copy, so targets added or removed during a pass don't break the
            // enumeration and are handled on the next pass.
            foreach (var t in Targets.ToList())
            {
                if (ct.IsCancellationRequested) return;
                // A failure on one target shows in its State and the pass moves on. Only
                // cancellation of ct ends the loop.
                try { await CheckAsync(t, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { t.State = "Erro: " + ex.Message; t.Refresh(); }
            }
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _wake.Token);
                // The wait is at least 10 s, so an IntervalSec of 5 waits 10 s and the default of
                // 60 waits 60 s.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, IntervalSec)), linked.Token);
            }
            catch (OperationCanceledException) { if (ct.IsCancellationRequested) break; }
            // A cancelled source stays cancelled, so it is swapped for a fresh one here; otherwise
            // every later wait would end immediately.
            if (_wake.IsCancellationRequested) { _wake.Dispose(); _wake = new CancellationTokenSource(); }
        }
    }

    /// <summary>Uma checagem: resolve o nome, faz as idas e compara com a rota anterior.</summary>
    private async Task CheckAsync(RouteTarget t, CancellationToken ct)
    {
        t.State = "Verificando…"; t.Refresh();
        // The name is resolved only once. A failure leaves Address null, so the next pass tries
        // again.
        if (t.Address == null)
        {
            try { t.Address = await Icmp.ResolveAsync(t.Name, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                t.State = "Falha ao resolver o nome"; t.LastCheck = DateTime.Now; t.Refresh();
                return;
            }
        }
        var found = await Icmp.TraceAsync(t.Address, 30, 1000);
        // Hops that gave no responder become null entries, which SamePath and Merge treat as
        // unknown.
        var hops = found.Select(h => h.From?.ToString()).ToArray();
        // The destination counts as reached only when the last probe got a reply, so an empty
        // trace counts as not reached.
        var reached = found.Length > 0 && found[^1].Status == ProbeStatus.Reply;
        t.LastCheck = DateTime.Now;
        t.Rtt = reached ? found[^1].RttMs : null;

        // Reached is null only before the first completed trace, which sets the baseline without
        // comparing; a cut-off first trace leaves Hops null for the first answered one to fill.
        if (t.Reached == null)
        {
            t.Hops = reached ? hops : null; t.Reached = reached;
            AddEvent(t.Name, "Rota inicial", $"{hops.Length} saltos: {RouteTarget.FormatPath(hops)}");
        }
        else
        {
            if (reached != t.Reached)
            {
                t.Reached = reached;
                if (reached) AddEvent(t.Name, "Destino voltou", $"Respondendo novamente ({t.Rtt} ms)", true);
                else
                {
                    // Reports the last hop that has an address, numbered from 1: hops [a, b, null]
                    // give last = 1 and "salto 2".
                    var last = Array.FindLastIndex(hops, p => p != null);
                    AddEvent(t.Name, "Destino sem resposta", last >= 0 ? $"último salto que respondeu: {hops[last]} (salto {last + 1})" : "nenhum salto respondeu", true);
                }
            }
            if (reached)
            {
                // A matching path (or the first answered one) fills earlier gaps from the new trace
                // and drops any unconfirmed candidate.
                if (t.Hops == null || SamePath(t.Hops, hops)) { t.Hops = Merge(t.Hops ?? hops, hops); t.Pending = null; }
                else if (t.Pending != null && SamePath(t.Pending, hops))
                {
                    var before = t.Hops!;
                    t.Hops = Merge(t.Pending, hops); t.Pending = null;
                    t.Changes++; t.LastChange = DateTime.Now;
                    AddEvent(t.Name, "Rota mudou", $"{before.Length} → {t.Hops.Length} saltos. Antes: {RouteTarget.FormatPath(before)} | Agora: {RouteTarget.FormatPath(t.Hops)}", true);
                }
                else t.Pending = hops;   // vista uma vez — guarda para confirmar na próxima checagem
            }
        }
        t.State = !reached ? "Destino sem resposta" : t.Pending == null ? "OK" : "Possível mudança (confirmando)";
        t.Refresh();
    }

    /// <summary>
    /// Paths match when their lengths are equal and each position is equal or unknown on either
    /// side: [a, null, c] matches [a, b, c], but [a, b] never matches [a, b, c].
    /// </summary>
    private static bool SamePath(string[] a, string[] b) => a.Length == b.Length && a.Zip(b).All(p => p.First == null || p.Second == null || p.First == p.Second);
    /// <summary>
    /// Fills the null entries of a from b at the same index, so [a, null, c] with [a, b, c] gives
    /// [a, b, c]. The call sites pass arrays of equal length.
    /// </summary>
    private static string[] Merge(string[] a, string[] b) => a.Select((x, i) => x ?? b[i]).ToArray();

    // ---------------- Gateway podendo mudar (troca de rede, VPN) ----------------
    private void CheckGateway()
    {
        var now = CurrentGateways();
        if (now == Gateways) return;
        AddEvent("—", "Gateway mudou", Or(Gateways) + " → " + Or(now), true);
        Gateways = now;
        CheckNow();
    }

    public static string CurrentGateways()
    {
        try
        {
            return string.Join(", ", NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses.Select(g => g.Address)).Where(a => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any)).Select(a => a.ToString()).Distinct().OrderBy(s => s));
        }
        catch { return ""; }
    }
    private static string Or(string s) => s.Length == 0 ? "nenhum" : s;

    // ---------------- Histórico / log ----------------
    private void Post(Action a) { if (_ui != null) _ui.Post(_ => a(), null); else a(); }
    private void AddEvent(string target, string kind, string detail, bool alert = false)
    {
        var ev = new RouteEvent(DateTime.Now, target, kind, detail);
        // The newest event sits at index 0, and past 1000 entries the oldest are dropped from the
        // end.
        Events.Insert(0, ev);
        while (Events.Count > 1000) Events.RemoveAt(Events.Count - 1);
        try
        {
            var f = new FileInfo(LogPath);
            // Above 5 MiB the log is renamed over any earlier rotas.old.log, so only these two
            // files are kept.
            if (f.Exists && f.Length > 5 * 1024 * 1024) File.Move(LogPath, Path.Combine(AppSettings.DataDir, "rotas.old.log"), true);
            // A missing file is first created through a UTF-8 encoding that emits a byte order
            // mark, and then each event is appended as one tab-separated line.
            if (!File.Exists(LogPath)) File.WriteAllText(LogPath, "", new UTF8Encoding(true));
            File.AppendAllText(LogPath, $"{ev.TimeText}\t{target}\t{kind}\t{detail}{Environment.NewLine}");
        }
        catch { /* sem permissão de escrita — o histórico na tela segue funcionando */ }
        if (alert) Alert?.Invoke(ev);
    }
}
