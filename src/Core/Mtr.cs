/*
 * Runs a continuous traceroute-style measurement: each round probes every TTL up to the
 * destination at once and folds each reply into a per-hop statistics object. MtrSession owns 30
 * preallocated HopStat objects and exposes the leading ones through the observable Hops list,
 * growing or shrinking it as the path is learned. HopStat.Record returns true when a hop's address
 * is new, which starts a reverse lookup that later writes HostName back. ToText renders the
 * current Hops as a fixed-width report.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Text;

namespace ValroRio.Core;

/// Um salto do MTR: estatísticas acumuladas por salto.
public sealed class HopStat : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Running totals behind Avg and Jitter. _sum adds every received RTT, and _prev holds the
    /// previous received RTT so that jitter can use differences between consecutive replies.
    /// </summary>
    private long _sum;
    private double _jitterSum;
    private int _jitterCount;
    private int? _prev;

    public HopStat(int hop) { Hop = hop; }

    public int Hop { get; }
    public IPAddress? Address { get; private set; }
    public string? HostName { get; set; }            // preenche o reverse DNS assíncrono
    public int Sent { get; private set; }
    public int Recv { get; private set; }
    public int? Last { get; private set; }
    public int? Best { get; private set; }
    public int? Worst { get; private set; }
    public double? Avg => Recv > 0 ? (double)_sum / Recv : null;
    public double? Jitter => _jitterCount > 0 ? _jitterSum / _jitterCount : null;
    /// <summary>
    /// Every sent probe without a reply counts as lost; for example, Sent 4 and Recv 3 gives 25%.
    /// Before any probe, Loss reads 0 and LossText shows a dash.
    /// </summary>
    public double Loss => Sent > 0 ? 100.0 * (Sent - Recv) / Sent : 0;

    public string HostText => Address is null
        ? (Sent > 0 ? "Sem resposta" : "…")
        : (HostName is null ? Address.ToString() : $"{HostName} [{Address}]");

    public string LossText => Sent > 0 ? $"{Loss:0.#}%" : "—";
    public string LastText => Last?.ToString() ?? "—";
    public string BestText => Best?.ToString() ?? "—";
    public string WorstText => Worst?.ToString() ?? "—";
    public string AvgText => Avg is null ? "—" : $"{Avg:0}";
    public string JitterText => Jitter is null ? "—" : $"{Jitter:0.0}";

    /// Retorna true se acabou de descobrir o endereço deste salto (para resolver o nome).
    internal bool Record(ProbeResult r)
    {
        Sent++;
        if (!r.Responded)
            return false;

        Recv++;
        int rtt = r.RttMs;
        Last = rtt;
        _sum += rtt;
        Best = Best is null ? rtt : Math.Min(Best.Value, rtt);
        Worst = Worst is null ? rtt : Math.Max(Worst.Value, rtt);
        if (_prev is int p)
        {
            _jitterSum += Math.Abs(rtt - p);
            _jitterCount++;
        }
        _prev = rtt;

        // RTT statistics keep accumulating across an address change, and only the address and name
        // are replaced. Clearing HostName keeps an old name from being shown beside the new
        // address.
        bool newAddress = Address is null || !Address.Equals(r.From);
        if (newAddress)
        {
            Address = r.From;
            HostName = null;
        }
        return newAddress;
    }

    /// <summary>
    /// An empty property name tells bindings that all properties changed, so one call updates every
    /// text column.
    /// </summary>
    public void Refresh() => PropertyChanged?.Invoke(this,
        new System.ComponentModel.PropertyChangedEventArgs(string.Empty));

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// Uma sessão de MTR: descobre os saltos até o destino e mede cada um continuamente.
public sealed class MtrSession
{
    private const int MaxHops = 30;

    public MtrSession(string target) { Target = target; }

    public string Target { get; }
    public IPAddress? Address { get; private set; }
    public int IntervalMs { get; init; } = 500;
    public int TimeoutMs { get; init; } = 800;
    public int Rounds { get; private set; }
    public DateTime Started { get; private set; }

    public ObservableCollection<HopStat> Hops { get; } = new();

    /// <summary>
    /// All 30 hops exist from the start, so their statistics survive while their rows are hidden.
    /// _all[i] is hop i+1.
    /// </summary>
    private readonly HopStat[] _all = Enumerable.Range(1, MaxHops).Select(i => new HopStat(i)).ToArray();

    public event Action<string>? StatusChanged;

    /// <summary>
    /// Cancellation that arrives during the probes ends the loop quietly. Cancellation during the
    /// pause between rounds throws OperationCanceledException from Task.Delay.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        StatusChanged?.Invoke("Resolvendo " + Target + "…");
        var addr = await Icmp.ResolveAsync(Target, ct);
        Address = addr;
        Started = DateTime.Now;

        int destTtl = 0;       // TTL em que o destino respondeu (0 = ainda não sei)
        int misses = 0;

        while (!ct.IsCancellationRequested)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Once the destination's TTL is known, only that many TTLs are probed; otherwise all
            // 30 are.
            int max = destTtl > 0 ? destTtl : MaxHops;
            var probes = Enumerable.Range(1, max)
                .Select(t => Icmp.ProbeAsync(addr, t, TimeoutMs)).ToArray();
            var results = await Task.WhenAll(probes);
            if (ct.IsCancellationRequested) break;

            // Aprende o TTL do destino assim que alguém responde (resposta de Echo).
            int end = Icmp.EndIndex(results);
            if (end >= 0)
            {
                misses = 0;
                // EndIndex is zero-based, so the TTL is end+1. The learned TTL only moves down
                // while replies keep coming; for example, it drops from 12 to 10 when an earlier
                // TTL reaches the destination.
                if (destTtl == 0 || end + 1 < destTtl) destTtl = end + 1;
            }
            else if (destTtl > 0 && ++misses >= 5)
            {
                destTtl = 0;   // o caminho mudou; volta a explorar do começo
                misses = 0;
            }

            // Registra os saltos conhecidos (ou todos, se o destino ainda não apareceu).
            int known = destTtl > 0 ? Math.Min(destTtl, results.Length) : results.Length;
            // In the round where the TTL shrinks, results past the new TTL are not recorded.
            for (int i = 0; i < known; i++)
            {
                // Name lookups are not awaited, so a slow reverse lookup never holds up the round.
                if (_all[i].Record(results[i]) && _all[i].Address is { } a)
                    _ = ResolveNameAsync(_all[i], a);
            }

            // Until the destination answers, the table shows one row past the last hop that ever
            // replied. For example, a last reply at index 7 (hop 8) shows 9 rows. With no replies
            // at all, LastResponding returns -1 and Math.Max keeps one row.
            int showing = destTtl > 0 ? destTtl : Math.Min(MaxHops, LastResponding() + 2);
            SyncHops(Math.Max(1, showing));
            foreach (var h in Hops) h.Refresh();

            Rounds++;
            StatusChanged?.Invoke($"{Target} ({addr}) · {Rounds} rodadas · " +
                                  (destTtl > 0 ? $"{destTtl} saltos" : "destino ainda não respondeu"));

            // Rounds start at most every IntervalMs. When a round has already taken longer than
            // that, the next one starts without a pause.
            int wait = IntervalMs - (int)sw.ElapsedMilliseconds;
            if (wait > 0) await Task.Delay(wait, ct);
        }
    }

    private int LastResponding()
    {
        for (int i = _all.Length - 1; i >= 0; i--)
            if (_all[i].Recv > 0) return i;
        return -1;
    }

    /// <summary>
    /// Rows are always a prefix of _all and are added or removed only at the end, so row i stays
    /// hop i+1.
    /// </summary>
    private void SyncHops(int count)
    {
        while (Hops.Count < count) Hops.Add(_all[Hops.Count]);
        while (Hops.Count > count) Hops.RemoveAt(Hops.Count - 1);
    }

    private static async Task ResolveNameAsync(HopStat hop, IPAddress ip)
    {
        string? name = await Icmp.ReverseAsync(ip);
        // Só aplica se o salto ainda for o mesmo endereço (não mudou nesse meio-tempo).
        if (ip.Equals(hop.Address))
        {
            hop.HostName = name;
            hop.Refresh();
        }
    }

    /// <summary>
    /// Uses Started and Address as set by RunAsync, and Fim is the time of this call. Host names
    /// longer than 52 characters are cut to 51 plus an ellipsis to keep the columns aligned, and
    /// the 112-character dash rule matches the header width.
    /// </summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"ALLATRO Tester · MTR para {Target} ({Address})");
        sb.AppendLine($"Início: {Started:dd/MM/yyyy HH:mm:ss} · Fim: {DateTime.Now:HH:mm:ss} · Rodadas: {Rounds} · Computador: {Environment.MachineName}");
        sb.AppendLine();
        sb.AppendLine($"{"Nº",3}  {"Host",-52} {"Perda",6} {"Env",5} {"Rec",5} {"Melhor",6} {"Média",6} {"Pior",6} {"Últ",6} {"Jitter",7}");
        sb.AppendLine(new string('-', 112));
        foreach (var h in Hops)
        {
            string host = h.HostText.Length > 52 ? h.HostText[..51] + "…" : h.HostText;
            sb.AppendLine($"{h.Hop,3}  {host,-52} {h.LossText,6} {h.Sent,5} {h.Recv,5} {h.BestText,6} {h.AvgText,6} {h.WorstText,6} {h.LastText,6} {h.JitterText,7}");
        }
        sb.AppendLine();
        sb.AppendLine("Tempos em ms. Perda só em saltos intermediários (com o destino sem perda) costuma ser limitação de ICMP do roteador.");
        return sb.ToString();
    }
}
