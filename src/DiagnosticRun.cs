/*
 * Runs a home-network diagnosis layer by layer, from the computer's adapters through Wi-Fi,
 * router, the provider's first hop, the internet, DNS, popular services, the last 24 h of
 * stability, memory and an optional speed test. RunAsync executes the stages strictly in sequence.
 * Each stage starts and finishes its DiagStep, appends a line to the shared text log, and leaves
 * numbers in private fields for later stages. After the last stage, Decide reads those steps and
 * fields to pick one verdict from a fixed priority chain and to build the sorted Findings list.
 * ToText then renders the verdict, the log, the findings and the outages as a plain-text report.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using ValroRio.Core;

namespace ValroRio;

/// <summary>Um diagnóstico completo: camada a camada, de quem pune o técnico a quem pune a internet.</summary>
public sealed class DiagnosticRun
{
    /// <summary>Tipo de interface IEEE 802.11 (Wi-Fi).</summary>
    private const uint Ieee80211 = 71;

    /// <summary>
    /// Holds the steps in display order. ObservableCollection raises change notifications, so
    /// listeners see the list as it is built.
    /// </summary>
    public ObservableCollection<DiagStep> Steps { get; } = new();
    /// <summary>
    /// Both Wi-Fi advice and Decide append here and nothing clears it, so a second RunAsync on the
    /// same instance would add the same findings again.
    /// </summary>
    public List<Finding> Findings { get; } = new();

    /// <summary>
    /// Each stage owns one of these steps. Decide compares their final Level values, which is why
    /// they are fields rather than locals.
    /// </summary>
    private readonly DiagStep _conn = new("Conexão do computador");
    private readonly DiagStep _wifi = new("Wi-Fi");
    private readonly DiagStep _gw = new("Roteador da casa");
    private readonly DiagStep _prov = new("Rede do provedor");
    private readonly DiagStep _net = new("Internet");
    private readonly DiagStep _dns = new("DNS (tradução de nomes)");
    private readonly DiagStep _svc = new("Serviços populares");
    private readonly DiagStep _stab = new("Estabilidade (últimas 24 h)");
    private readonly DiagStep _mem = new("Memória do computador");
    private readonly DiagStep _speed = new("Velocidade e lag");

    /// <summary>
    /// Gets one line per finished stage through Log, in run order. ToText later copies it verbatim
    /// under the tests heading.
    /// </summary>
    private readonly StringBuilder _log = new();
    /// <summary>
    /// Both flags are set in stage 1 and read later: GradeLocal uses _wired to choose its limit,
    /// and Decide uses both to word and pick the verdict.
    /// </summary>
    private bool _wired, _noGateway;
    private WifiScan? _wifiScan;
    private PingStats? _gwStats, _provStats, _netStats;
    private int _dnsFails;
    private double? _dnsMs;
    /// <summary>
    /// Starts empty, so ToText and Decide work even if stage 8 never ran.
    /// </summary>
    private List<StabilityEvent> _outages = new();
    private double _memCommitPct;
    private int _memLoad;

    public DateTime Started { get; private set; }
    public bool IncludeSpeed { get; }
    public SpeedResult? Speed { get; private set; }
    public Level VerdictLevel { get; private set; } = Level.Info;
    public string Verdict { get; private set; } = "";
    public string VerdictDetail { get; private set; } = "";

    public event Action<SpeedPhase, double>? SpeedProgress;

    public DiagnosticRun(bool includeSpeed)
    {
        IncludeSpeed = includeSpeed;
        // The speed step is only listed when requested. Decide checks _speed.Done before trusting
        // its level, because an unlisted step never finishes.
        foreach (var s in new[] { _conn, _wifi, _gw, _prov, _net, _dns, _svc, _stab, _mem }) Steps.Add(s);
        if (includeSpeed) Steps.Add(_speed);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        Started = DateTime.Now;

        // 1) Conexão: existe rota padrão e alguma interface de verdade está ativa?
        _conn.Start("Testando…");
        // A machine with both cable and Wi-Fi active is not treated as wired, because _wired needs
        // every live adapter to be non-Wi-Fi and at least one to exist.
        var live = IfTable.Read().Where(IfTable.IsAutoCounted).ToList();
        var gateway = StabilityMonitor.DefaultGateway();
        _noGateway = gateway == null;
        _wired = live.Count > 0 && live.All(a => a.Type != Ieee80211);
        // The no-adapter case is checked before the missing-gateway case, so a machine with
        // neither gets the more basic message.
        if (live.Count == 0)
            _conn.Finish(Level.Bad, "Nenhuma placa de rede conectada (cabo desconectado ou Wi-Fi desligado).");
        else if (_noGateway)
            _conn.Finish(Level.Bad, string.Join(", ", live.Select(a => a.Alias)) + " conectada, mas sem rota para a internet (sem gateway).");
        else
            _conn.Finish(Level.Ok, $"{string.Join(", ", live.Select(a => a.Type == Ieee80211 ? (a.Alias.Contains("Wi-Fi") ? a.Alias : a.Alias + " (Wi-Fi)") : a.Alias + " (cabo)"))} · gateway {gateway}");
        Log(_conn);

        // 2) Wi-Fi: sinal e ambiente
        _wifi.Start("Lendo sinal e redes vizinhas…");
        _wifiScan = await Wifi.ScanAsync(false, ct);
        var conn = _wifiScan.Current;
        if (conn is not null)
        {
            var advice = Wifi.Analyze(_wifiScan);
            // Takes the worst advice level, and an empty advice list counts as Ok. Info is then
            // shown as Ok, so purely informative advice never marks the step.
            var worst = advice.Select(a => a.Level).DefaultIfEmpty(Level.Ok).Max();
            // A missing RSSI is shown as 0 dBm and labelled through SignalLabel(0).
            var rssi = conn.Rssi ?? 0;
            _wifi.Finish(worst == Level.Info ? Level.Ok : worst,
                $"{conn.Ssid} · {conn.Band} canal {conn.Channel} · sinal {rssi} dBm ({Wifi.SignalLabel(rssi).Label.ToLowerInvariant()}) · link {Math.Min(conn.RxMbps, conn.TxMbps):0} Mbps");
            // Only Warn or worse advice becomes a finding. This is why Decide later skips the
            // Wi-Fi step when adding step findings: the advice items already stand in for it.
            foreach (var a in advice.Where(a => a.Level >= Level.Warn))
                Findings.Add(new(a.Level, a.Title, a.Detail));
        }
        else
        {
            _wifi.Finish(Level.Info, _wired ? "Conectado por cabo (Wi-Fi não usado)." : _wifiScan.Error ?? "Wi-Fi não conectado.");
        }
        Log(_wifi);

        // 3) Gateway: o roteador aguenta?
        if (gateway is not null)
        {
            _gw.Start($"Ping em {gateway}…");
            // Must run before stage 4, because the provider grading subtracts this average.
            _gwStats = await PingSeriesAsync(gateway, 20, ct);
            _gw.Finish(GradeLocal(_gwStats), $"{gateway} · {_gwStats.Text}");
        }
        else _gw.Finish(Level.Bad, "Sem gateway: o computador não alcança o roteador.");
        Log(_gw);

        // 4) Primeiro hop do provedor: em ISP bom quase todo roteador responde ICMP
        _prov.Start("Localizando o primeiro equipamento do provedor…");
        IPAddress? provider = null;
        if (gateway is not null)
        {
            // The trace is only used for discovery. Hop 0 is skipped, and the first hop that
            // answered with TTL expired from an address other than the gateway is taken as the
            // provider.
            var trace = await Icmp.TraceAsync(IPAddress.Parse("8.8.8.8"), 6, 1000);
            // trace[0] é o gateway: o salto do provedor é o primeiro que responde e não é o gateway
            provider = trace.Skip(1)
                .Where(h => h.Status == ProbeStatus.TtlExpired && h.From is not null && !h.From.Equals(gateway))
                .Select(h => h.From!).FirstOrDefault();
        }
        if (provider is not null)
        {
            _prov.Start($"Ping em {provider}…");
            _provStats = await PingSeriesAsync(provider, 20, ct);
            // Ten percent loss or no replies at all is Bad. Any loss, or extra latency over the
            // router above 25 ms, is Warn. For example, a gateway average of 3 ms and a provider
            // average of 30 ms differ by 27 ms, which gives Warn.
            var provLevel = _provStats.LossPct >= 10 || _provStats.Avg is null ? Level.Bad
                : _provStats.LossPct > 0 || (_provStats.Avg - (_gwStats?.Avg ?? 0)) > 25 ? Level.Warn : Level.Ok;
            _prov.Finish(provLevel, $"{provider} · {_provStats.Text}");
        }
        else _prov.Finish(gateway is null ? Level.Bad : Level.Info,
            gateway is null ? "Não testado (sem roteador)." : "O equipamento do provedor não responde a ping (comum). Seguindo pela internet.");
        Log(_prov);

        // 5) Internet: 1.1.1.1 e 8.8.8.8
        _net.Start("Ping em 1.1.1.1 e 8.8.8.8…");
        var cloudflare = await PingSeriesAsync(IPAddress.Parse("1.1.1.1"), 10, ct);
        var google = await PingSeriesAsync(IPAddress.Parse("8.8.8.8"), 10, ct);
        // Pooling the two targets means one unreachable target alone raises loss without making
        // the stage fail unless total loss reaches 10%.
        _netStats = Merge(cloudflare, google);
        var netLevel = _netStats.Avg is null || _netStats.LossPct >= 10 ? Level.Bad
            : _netStats.LossPct > 0 || _netStats.Avg > 80 ? Level.Warn : Level.Ok;
        _net.Finish(netLevel, _netStats.Text);
        Log(_net);

        // 6) DNS: resoluções sem cache (nome único), várias votações em paralelo não — série curta basta
        _dns.Start("Testando…");
        var times = new List<double>();
        foreach (var d in new[] { "google.com", "cloudflare.com", "microsoft.com", "amazon.com" })
        {
            // "tst-" plus a GUID in hex, cut to 16 characters, gives a fresh label each time. The
            // resolver cannot answer from cache, so the timing reflects a real lookup.
            var name = $"tst-{Guid.NewGuid():N}"[..16] + "." + d;
            var sw = Stopwatch.StartNew();
            // WaitAsync bounds each lookup at 4 s. Cancellation is rethrown only when the caller's
            // token fired, and every other failure, including the timeout, only increments
            // _dnsFails.
            try { await Dns.GetHostAddressesAsync(name, ct).WaitAsync(TimeSpan.FromSeconds(4), ct); times.Add(sw.Elapsed.TotalMilliseconds); }
            catch (SocketException) { times.Add(sw.Elapsed.TotalMilliseconds); } // NXDOMAIN: respondeu, só não existe
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (TimeoutException) { _dnsFails++; }
            catch { _dnsFails++; }
        }
        // Sorted element at index Count/2. With 4 times it is the third-fastest, and with 3 times
        // it is the middle one, so one slow outlier does not set the figure.
        _dnsMs = times.Count > 0 ? times.Order().ElementAt(times.Count / 2) : null;
        var dnsServers = DnsServers();
        // Two or more failures, or no answer at all, gives Bad. One failure or a typical time
        // above 200 ms gives Warn.
        _dns.Finish(_dnsFails >= 2 || _dnsMs is null ? Level.Bad : _dnsFails > 0 || _dnsMs > 200 ? Level.Warn : Level.Ok,
            (_dnsMs is null ? "sem resposta" : $"{_dnsMs:0} ms por consulta") + (_dnsFails > 0 ? $" · {_dnsFails} falha(s)" : "") + (dnsServers.Length > 0 ? " · servidor " + dnsServers : ""));
        Log(_dns);

        // 7) Serviços populares: um viu mas o outro não é problema de rede do cliente? Separa.
        _svc.Start("Testando…");
        // Only these six named entries from the defaults are measured. They are measured
        // concurrently, so the stage takes about as long as the slowest service.
        var list = ServiceLatency.Defaults.Where(t => t.Name is "WhatsApp" or "YouTube" or "Netflix" or "Google Meet" or "Instagram" or "Steam").ToList();
        var results = list.Select(t => new ServiceResult(t)).ToList();
        await Task.WhenAll(results.Select(r => ServiceLatency.MeasureAsync(r, 3, ct)));
        var problems = results.Where(r => r.Level >= Level.Warn).ToList();
        // Bad if any service is Bad, otherwise Warn if any is Warn or worse.
        _svc.Finish(results.Any(r => r.Level == Level.Bad) ? Level.Bad : problems.Count > 0 ? Level.Warn : Level.Ok,
            string.Join(" · ", results.Select(r => r.Name + " " + r.MsText)));
        Log(_svc);

        // 8) Estabilidade: o que aconteceu mesmo com o técnico sentado olhando
        var since = DateTime.Now.AddHours(-24);
        _outages = App.Stability.Events.Where(e => e.Start >= since).ToList();
        var sum = App.Stability.Summary(StabilityMonitor.Internet, since);
        // Below 60 probes sent in the window, the step stays Info and is never graded, so a
        // freshly started monitor cannot produce a stability verdict.
        if (sum.Sent < 60)
            _stab.Finish(Level.Info, "Ainda sem histórico suficiente (o monitor de estabilidade começou agora).");
        else
        {
            // Three or more outages is Bad. Any outage, or more than 1% loss, is Warn. The detail
            // groups outages by location, for example "router (2)".
            var lv = _outages.Count >= 3 ? Level.Bad : _outages.Count > 0 || sum.LossPct > 1 ? Level.Warn : Level.Ok;
            _stab.Finish(lv, $"{_outages.Count} queda(s) · perda {sum.LossPct:0.##}% · " +
                (_outages.Count > 0 ? "onde: " + string.Join(", ", _outages.GroupBy(o => o.Where).Select(g => $"{g.Key} ({g.Count()})")) : "sem quedas"));
        }
        Log(_stab);

        // Memória: quem mais usa, e se o computador está sofrendo com isso
        _mem.Start("Testando…");
        var mem = MemoryInfo.Status();
        // Guards against a zero commit limit. For example, 12 GB committed of a 16 GB limit gives
        // 75%, below the 80% Warn threshold.
        var commitPct = mem.CommitLimit > 0 ? 100.0 * mem.CommitUsed / mem.CommitLimit : 0;
        var top = MemoryInfo.TopPrograms(40);
        // Memory Compression is left out of the two largest names shown, but KnownLeak still
        // receives the full top-40 list.
        var topReal = top.Where(p => p.Name != "Memory Compression").Take(2).ToList();
        var leak = MemoryInfo.KnownLeak(top);
        if (leak is not null) Findings.Add(new(Level.Warn, "Vazamento de memória no Windows", leak));
        _memCommitPct = commitPct;
        _memLoad = mem.LoadPct;
        _mem.Finish(commitPct >= 90 || mem.LoadPct >= 92 ? Level.Bad : commitPct >= 80 || mem.LoadPct >= 85 ? Level.Warn : Level.Ok,
            $"{mem.LoadPct}% em uso ({Format.Bytes(mem.Used)} de {Format.Bytes(mem.Total)}) · comprometida {commitPct:0}% · " +
            "maiores: " + string.Join(", ", topReal.Select(p => p.Name + " " + p.WorkingSetText)));
        Log(_mem);

        // Velocidade (opcional — ocupa o link por ~20 s)
        if (IncludeSpeed)
        {
            _speed.Start("Medindo download, upload e lag (~25 s)…");
            try
            {
                var st = new SpeedTest(App.Settings.SpeedServer);
                // Forwards the test's progress to this class's SpeedProgress event, so listeners
                // subscribe to the run, not to the SpeedTest.
                st.Progress += (p, v) => SpeedProgress?.Invoke(p, v);
                Speed = await st.RunAsync(ct);
                // The result is kept in the speed history only when App.ScreenshotDir is null.
                if (App.ScreenshotDir is null) App.Speed.Add(Speed);
                var plan = App.Settings.PlanDownMbps;
                Level lv = Level.Ok;
                string detail = $"↓ {Speed.DownMbps:0.0} Mbps · ↑ {Speed.UpMbps:0.0} Mbps · lag {Speed.GradeText}";
                if (plan > 0)
                {
                    // Download as a share of the plan. For example, 150 Mbps on a 300 Mbps plan is
                    // 50%, which is Warn. Under 40% is Bad, and no plan configured skips the
                    // check.
                    var pct = Speed.DownMbps / plan * 100;
                    detail += $" · {pct:0}% do plano de {plan:0} Mbps";
                    if (pct < 40) lv = Level.Bad; else if (pct < 80) lv = Level.Warn;
                }
                // A lag grade of C, D or F raises Ok to Warn but never lowers a Bad from the plan
                // check.
                if (Speed.Grade is "C" or "D" or "F" && lv < Level.Warn) lv = Level.Warn;
                _speed.Finish(lv, detail);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { _speed.Finish(Level.Warn, "Não foi possível concluir: " + ex.Message); }
            Log(_speed);
        }

        Decide();
    }

    /// <summary>
    /// The first matching condition sets the verdict, so order encodes priority from the nearest
    /// layer outward. Memory and lag problems produce only Warn verdicts, and Info steps never
    /// trigger a branch.
    /// </summary>
    private void Decide()
    {
        var conn = _wifiScan?.Current;
        var how = _wired ? "no cabo ou no roteador" : "no Wi-Fi ou no roteador";

        if (_conn.Level == Level.Bad || _noGateway)
            Set(Level.Bad, "Sem conexão com o roteador", _wired
                ? "Verifique o cabo de rede e se o roteador está ligado."
                : "O computador não está conectado ao Wi-Fi do roteador. Verifique se o Wi-Fi está ligado e se o roteador está funcionando.");
        else if (_gw.Level == Level.Bad)
            Set(Level.Bad, "O problema está dentro de casa (" + how + ")",
                $"O computador perde pacotes ou tem atraso alto até o próprio roteador ({_gwStats?.Text}). Isso não é a rede do provedor." +
                (conn is not null ? " Tente perto do roteador, em 5 GHz, ou por cabo." : " Troque o cabo ou a porta do roteador."));
        else if (_prov.Level == Level.Bad)
            Set(Level.Bad, "Instabilidade na rede do provedor",
                $"O roteador responde bem, mas o primeiro equipamento do provedor falha ({_provStats?.Text}). Envie este diagnóstico ao suporte.");
        else if (_net.Level == Level.Bad)
            Set(Level.Bad, "Problema depois da rede do provedor", $"Roteador e provedor respondem, mas a internet não ({_netStats?.Text}).");
        else if (_dns.Level == Level.Bad)
            Set(Level.Bad, "Falha no DNS", "A conexão funciona, mas a tradução de nomes (DNS) falha: sites não abrem mesmo com internet. Reinicie o roteador ou use DNS 1.1.1.1 / 8.8.8.8.");
        else if (_speed.Done && _speed.Level == Level.Bad && Speed is not null && App.Settings.PlanDownMbps > 0 && Speed.DownMbps / App.Settings.PlanDownMbps < 0.4)
            Set(Level.Bad, "Velocidade abaixo do contratado",
                $"Medido {Speed.DownMbps:0} Mbps para um plano de {App.Settings.PlanDownMbps:0} Mbps." + (conn is not null ? " No Wi-Fi, confirme também por cabo." : ""));
        else if (_mem.Level == Level.Bad)
            Set(Level.Warn, "A internet está ok — o computador está sem memória",
                $"Memória {_memLoad}% em uso e {_memCommitPct:0}% comprometida: o Windows usa o disco como memória e tudo trava, inclusive páginas e vídeos. " +
                "Feche programas pesados (veja a aba Memória) ou use 'Liberar memória' para aliviar agora. Se acontece sempre, o computador precisa de mais RAM.");
        else if (Speed?.Grade is "D" or "F")
            Set(Level.Warn, "Lag quando a internet é usada", LagExplanation(Speed));
        else if (_wifi.Level == Level.Bad || (_gw.Level == Level.Warn && conn is not null))
            Set(Level.Warn, "Wi-Fi pode estar atrapalhando", "A internet chega bem ao roteador, mas o Wi-Fi até o computador está no limite. Veja as recomendações ao lado.");
        else if (_outages.Count > 0)
            Set(Level.Warn, "Internet ok agora, mas houve quedas", $"{_outages.Count} queda(s) nas últimas 24 h. Veja a aba Estabilidade para saber onde aconteceram.");
        else if (Steps.Any(s => s.Level == Level.Warn))
            Set(Level.Warn, "Internet funcionando, com pontos de atenção", "Veja os itens marcados abaixo.");
        else
            Set(Level.Ok, "Sua internet está funcionando bem", "Todos os testes passaram, do computador até a internet.");

        // Achados complementares (só o que não virou o verdict principal)
        bool lag = Speed?.Grade is "C" or "D" or "F";
        // Plan shortfall here uses 80%, the Warn threshold. The verdict branch above uses 40%.
        bool planShort = Speed is not null && App.Settings.PlanDownMbps > 0 && Speed.DownMbps / App.Settings.PlanDownMbps < 0.8;
        // Every Warn or Bad step except Wi-Fi becomes a finding. The speed step is left out when a
        // lag finding follows, unless download is also below 80% of the plan, so lag is not
        // reported twice.
        foreach (var s in Steps.Where(s => s != _wifi && s.Level >= Level.Warn && (s != _speed || !lag || planShort)))
            Findings.Add(new(s.Level, s.Name, s.Detail));
        if (lag)
            Findings.Add(new(Speed!.Grade == "C" ? Level.Warn : Level.Bad, "Lag sob carga: nota " + Speed.Grade, LagExplanation(Speed)));
        // Worst level first. List.Sort is not stable, so findings of equal level may change their
        // relative order.
        Findings.Sort((a, b) => b.Level.CompareTo(a.Level));
    }

    private static string LagExplanation(SpeedResult s)
    {
        // Missing bloat values count as 0 ms.
        var down = s.BloatDownMs ?? 0; var up = s.BloatUpMs ?? 0;
        // One direction is named only when it is more than twice the other and at least 60 ms. For
        // example, download +20 and upload +90 gives the upload wording. For +50 and +20, neither
        // side reaches 60, so both are quoted.
        var direction = up > down * 2 && up >= 60 ? $"quando alguém ENVIA dados (backup na nuvem, fotos, transmissão ao vivo): a latência sobe +{up:0} ms no upload (no download, só +{down:0} ms)"
            : down > up * 2 && down >= 60 ? $"quando alguém BAIXA dados (downloads, atualizações, streaming): a latência sobe +{down:0} ms no download (no upload, +{up:0} ms)"
            : $"com a internet em uso: a latência sobe +{down:0} ms no download e +{up:0} ms no upload";
        return "Chamadas de vídeo e jogos travam " + direction + ". A velocidade está boa; o que falta é controle de fila no roteador/ONT (SQM, Smart Queue ou QoS adaptativo).";
    }

    private void Set(Level level, string verdict, string detail) { VerdictLevel = level; Verdict = verdict; VerdictDetail = detail; }

    /// <summary>Perdas e RTT: o que o ping mostra de verdade, com jitter e o pior caso.</summary>
    private static async Task<PingStats> PingSeriesAsync(IPAddress ip, int count, CancellationToken ct)
    {
        // Holds only replied round-trip times. Lost probes are counted separately, so the average
        // and jitter ignore them.
        var rtts = new List<int>();
        int lost = 0;
        for (int i = 0; i < count; i++)
        {
            // Cancellation is checked before each probe and during each 150 ms pause. A series of
            // 20 therefore takes at least 3 s even when every reply is instant.
            ct.ThrowIfCancellationRequested();
            var r = await Icmp.ProbeAsync(ip, 64, 1000);
            if (r.Status == ProbeStatus.Reply) rtts.Add(r.RttMs); else lost++;
            await Task.Delay(150, ct);
        }
        return Stats(rtts, count, lost);
    }

    private static PingStats Stats(List<int> rtts, int sent, int lost)
    {
        // Jitter is the mean absolute change between consecutive replies. For example, 10, 14 and
        // 11 ms give differences of 4 and 3, so jitter is 3.5 ms. With fewer than two replies it
        // is 0.
        var jitter = rtts.Count < 2 ? 0d : rtts.Zip(rtts.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        // With no replies the average is null and the maximum is 0. Callers treat a null average
        // as total failure.
        return new PingStats(sent, lost, rtts.Count > 0 ? rtts.Average() : null, jitter, rtts.DefaultIfEmpty(0).Max());
    }

    private static PingStats Merge(PingStats a, PingStats b)
    {
        int ok1 = a.Sent - a.Lost, ok2 = b.Sent - b.Lost;
        // Averages are weighted by successful replies. For example, 10 replies at 20 ms and 5
        // replies at 40 ms give 400/15 ≈ 26.7 ms. Jitter is a plain mean of the two, and max is
        // the larger one.
        var avg = ok1 + ok2 > 0 ? ((a.Avg ?? 0) * ok1 + (b.Avg ?? 0) * ok2) / (ok1 + ok2) : (double?)null;
        return new PingStats(a.Sent + b.Sent, a.Lost + b.Lost, avg, ((a.Jitter ?? 0) + (b.Jitter ?? 0)) / 2, Math.Max(a.Max, b.Max));
    }

    /// <summary>Classifica um alvo de ping local: limite de 5 ms no cabo e 25 ms no Wi-Fi.</summary>
    private Level GradeLocal(PingStats s)
    {
        // No replies or loss of at least 5% is Bad.
        if (s.Avg is null || s.LossPct >= 5) return Level.Bad;
        // The same limit applies to both average and jitter: 5 ms on cable, 25 ms otherwise. Any
        // nonzero loss is Warn.
        var limit = _wired ? 5 : 25;
        return s.LossPct > 0 || s.Avg > limit || s.Jitter > limit ? Level.Warn : Level.Ok;
    }

    private static string DnsServers()
    {
        try
        {
            // Collects IPv4 DNS addresses from interfaces that are up and not loopback,
            // de-duplicated, and keeps at most two. Any exception yields an empty string, and the
            // DNS detail then omits the server part.
            return string.Join(", ", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().DnsAddresses).Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString()).Distinct().Take(2));
        }
        catch { return ""; }
    }

    private void Log(DiagStep s) => _log.AppendLine($"[{Mark(s.Level)}] {s.Name}: {s.Detail}");
    /// <summary>
    /// Anything other than Ok, Warn or Bad, including Info, prints as INFO.
    /// </summary>
    private static string Mark(Level l) => l switch { Level.Ok => "OK", Level.Warn => "ATENÇÃO", Level.Bad => "PROBLEMA", _ => "INFO" };

    /// <summary>
    /// Intended for after RunAsync: before it, Verdict is empty and Started is the default date.
    /// </summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Conecta Tester · Diagnóstico de internet");
        // The customer code line segment appears only when a code is configured.
        sb.AppendLine($"{Started:dd/MM/yyyy HH:mm:ss} · Computador: {Environment.MachineName}" +
            (string.IsNullOrEmpty(App.Settings.CustomerCode) ? "" : " · Cliente: " + App.Settings.CustomerCode));
        sb.AppendLine();
        sb.AppendLine($"RESULTADO: {Verdict}");
        sb.AppendLine(VerdictDetail);
        sb.AppendLine();
        sb.AppendLine("TESTES");
        // Appends the per-stage lines already collected by Log, in run order.
        sb.Append(_log);
        if (Findings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("PONTOS DE ATENÇÃO");
            foreach (var f in Findings) sb.AppendLine($"- [{Mark(f.Level)}] {f.Title}: {f.Detail}");
        }
        if (_outages.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("QUEDAS NAS ÚLTIMAS 24 H");
            foreach (var o in _outages)
                sb.AppendLine($"- {o.StartText} · {o.DurationText} · {o.Where}");
        }
        return sb.ToString();
    }
}
