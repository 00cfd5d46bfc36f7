using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ValroRio.Core;

/// <summary>Um teste de velocidade: (DownMbps, UpMbps, Ping em ms, Jitter em ms) + latência carregada.</summary>
public sealed record SpeedResult(
    DateTime Time,
    string Server,
    double DownMbps,
    double UpMbps,
    double PingMs,
    double JitterMs,
    // Latência (mediana, ms): ociosa e com download/upload em andamento.
    double? IdleMs = null,
    double? LoadedDownMs = null,
    double? LoadedUpMs = null,
    string? Grade = null)
{
    public string TimeText => Time.ToString("dd/MM/yyyy HH:mm");
    public string DownText => $"{DownMbps:0.0} Mbps";
    public string UpText => $"{UpMbps:0.0} Mbps";
    public string PingText => $"{PingMs:0} ms";
    public string JitterText => $"{JitterMs:0.0} ms";
    public string GradeText => Grade ?? "—";
    /// <summary>
    /// Clamped at 0 so a loaded median below the idle one never reads as negative bloat.
    /// </summary>
    public double? BloatDownMs => IdleMs.HasValue && LoadedDownMs.HasValue ? Math.Max(0, LoadedDownMs.Value - IdleMs.Value) : null;
    public double? BloatUpMs => IdleMs.HasValue && LoadedUpMs.HasValue ? Math.Max(0, LoadedUpMs.Value - IdleMs.Value) : null;

    /// <summary>
    /// Nota de responsividade sob carga, pelo pior aumento de latência (download×ocioso, upload×ocioso).
    /// Menor = melhor:
    /// A+ &lt;5ms, A &lt;30, B &lt;60, C &lt;200, D &lt;400, F ≥400.
    /// </summary>
    public static string? GradeOf(double increaseMs)
    {
        if (increaseMs < 5) return "A+";
        if (increaseMs < 30) return "A";
        if (increaseMs < 60) return "B";
        if (increaseMs < 200) return "C";
        if (increaseMs < 400) return "D";
        return "F";
    }

    /// <summary>O que a nota significa, no vocabulário do tester (para o tooltip).</summary>
    public static string? GradeMeaning(string? grade) => grade switch
    {
        "A+" or "A" => "Ótimo para jogos e chamadas de vídeo, mesmo com a internet em uso.",
        "B" => "Bom. Pode haver pequenos atrasos em jogos competitivos quando alguém baixa algo.",
        "C" => "Chamadas e jogos podem travar quando a internet está em uso (downloads, backups, streaming).",
        "D" or "F" => "Lag forte sob uso: chamadas cortam e jogos travam quando alguém usa a internet. Roteador com SQM/QoS resolve.",
        _ => "Não foi possível medir (o servidor de referência não respondeu ao ping).",
    };
}

public sealed class SpeedTest
{
    /// <summary>Servidor padrão: vazio, que o teste e a aba Ajustes leem como Cloudflare.</summary>
    public const string DefaultServer = "";

    // 6 fluxos, 10 s por fase; os 2 s iniciais (aquecimento) ficam fora da conta.
    private const int Streams = 6;
    private static readonly TimeSpan PhaseDuration = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Warmup = TimeSpan.FromSeconds(2);
    public static IPAddress LagTarget { get; set; } = IPAddress.Parse("1.1.1.1"); // ping de referência p/ latência carregada

    /// <summary>Evento de progresso: fase e valor atual (ms no ping, Mbps no download/upload).</summary>
    public event Action<SpeedPhase, double>? Progress;

    /// <summary>
    /// Endpoint LibreSpeed (ou null para usar o Cloudflare).
    /// Formato da URL ok: "{base}empty.php", "{base}garbage.php?ckSize=..", POST "{base}empty.php"
    /// (mesmos paths de um servidor LibreSpeed-Go).
    /// </summary>
    private readonly string? _libreSpeedBase;

    public SpeedTest(string? libreSpeedBase)
        => _libreSpeedBase = string.IsNullOrWhiteSpace(libreSpeedBase) ? null : libreSpeedBase.Trim().TrimEnd('/') + "/";

    // Anti-cache: cada chamada tem uma query nunca repetida.
    private string Bust() => "r=" + Random.Shared.NextInt64();
    private string PingUrl => _libreSpeedBase is null ? "https://speed.cloudflare.com/__down?bytes=0&" + Bust() : _libreSpeedBase + "empty.php?" + Bust();
    private string DownUrl => _libreSpeedBase is null ? "https://speed.cloudflare.com/__down?bytes=25000000&" + Bust() : _libreSpeedBase + "garbage.php?ckSize=25&" + Bust();
    private string UpUrl => _libreSpeedBase is null ? "https://speed.cloudflare.com/__up?" + Bust() : _libreSpeedBase + "empty.php?" + Bust();

    public async Task<SpeedResult> RunAsync(CancellationToken ct)
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 12, // > Streams só por segurança (teto por host)
            ConnectTimeout = TimeSpan.FromSeconds(8),
            AutomaticDecompression = DecompressionMethods.None, // garbage.php não é comprimido: não gastar CPU descomprimindo
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        {
            Timeout = Timeout.InfiniteTimeSpan, // cada fluxo controla o próprio fim pela PhaseDuration
        };
        using var stopPinger = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Força HTTP/1.1: cada fluxo usa a sua própria conexão TCP.
            http.DefaultRequestVersion = HttpVersion.Version11;
            // RequestVersionExact stops the handler from upgrading to HTTP/2, which would
            // multiplex the six streams on one connection.
            http.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ValroRio/1.0");

            // ICMP discreto a cada 250 ms durante o teste, para medir lag sob carga (download/upload saturando o rádio, buffers de fila cheios).
            var pinger = Task.Run(() => PingerAsync(stopPinger.Token));
            // The pinger starts about 2 s before the HTTP ping so the idle bucket gets several
            // ICMP samples; Median needs at least 3 per phase or the grade stays null.
            await Task.Delay(2000, ct);

            var (ping, jitter, server) = await MeasurePingAsync(http, ct);
            _phase = SpeedPhase.Download;
            double down = await MeasureAsync(http, SpeedPhase.Download, DownloadWorkerAsync, ct);
            _phase = SpeedPhase.Upload;
            double up = await MeasureAsync(http, SpeedPhase.Upload, UploadWorkerAsync, ct);

            stopPinger.Cancel();
            // The pinger ends with its own cancellation; any exception from it is swallowed so the
            // result is still returned.
            try { await pinger; } catch { }
            var idle = Median(SpeedPhase.Ping);
            var loadedDown = Median(SpeedPhase.Download);
            var loadedUp = Median(SpeedPhase.Upload);
            // The grade uses the worse of the two increases; if any of the three medians is
            // missing there is no grade.
            var grade = idle is null || loadedDown is null || loadedUp is null
                ? null
                : SpeedResult.GradeOf(Math.Max(loadedDown.Value - idle.Value, loadedUp.Value - idle.Value));
            return new SpeedResult(DateTime.Now, server, down, up, ping, jitter, idle, loadedDown, loadedUp, grade);
        }
        finally
        {
            stopPinger.Cancel();
            http.Dispose();
        }
    }

    private async Task PingerAsync(CancellationToken ct)
    {
        var current = _phase;
        while (!ct.IsCancellationRequested)
        {
            // _phase is written by RunAsync on another thread, hence volatile; _phaseStarted is
            // reset here, so the 1.5 s window runs from when the pinger notices the change, which
            // can be up to one probe plus 250 ms late.
            if (_phase != current) { current = _phase; _phaseStarted = DateTime.Now; }
            var r = await Icmp.ProbeAsync(LagTarget, 64, 1000);
            // Os primeiros 1,5 s de cada fase sob carga ainda refletem a fase anterior e ficam fora;
            // a fase ociosa entra inteira.
            var loaded = current != SpeedPhase.Ping && (DateTime.Now - _phaseStarted).TotalSeconds <= 1.5;
            if (!loaded && !ct.IsCancellationRequested)
                lock (_lag) _lag[current].Add(r.Status == ProbeStatus.Reply ? r.RttMs : 1000);
            try { await Task.Delay(250, ct); } catch { break; }
        }
    }

    private readonly Dictionary<SpeedPhase, List<double>> _lag = new() { [SpeedPhase.Ping] = new(), [SpeedPhase.Download] = new(), [SpeedPhase.Upload] = new() };
    private DateTime _phaseStarted = DateTime.Now;
    private volatile SpeedPhase _phase;

    private double? Median(SpeedPhase p)
    {
        List<double> c;
        lock (_lag)
        {
            c = _lag[p];
            if (c.Count < 3) return null;
            // Se as 3+ amostras da fase falharam (100% perda), a mediana viraria 1000 (falso A+ na nota).
            if (p == SpeedPhase.Ping && c.All(x => x >= 1000)) return null;
            // Order sorts a copy under the lock, so the pinger can keep appending; with an even
            // count this takes the upper middle, e.g. 4 samples gives index 2.
            return c.Order().ElementAt(c.Count / 2);
        }
    }

    /// <summary>
    /// Latência/jitter: mediana de várias amostras. A 1ª (handshake TLS/DNS) é descartada; amostras
    /// acima de 3× a mediana ficam fora do jitter.
    /// Também devolve o marcador do servidor, se houver (cf-ray=...-ORIGEM). Cada amostra é um
    /// GET de 0 bytes.
    /// </summary>
    private async Task<(double pingMs, double jitterMs, string server)> MeasurePingAsync(HttpClient http, CancellationToken ct)
    {
        var samples = new List<double>();
        string server = _libreSpeedBase is null ? "Cloudflare" : new Uri(_libreSpeedBase).Host;
        for (int i = 0; i < 11; i++)
        {
            var sw = Stopwatch.StartNew();
            using var resp = await http.GetAsync(PingUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            sw.Stop();
            if (i == 0)
            {
                if (_libreSpeedBase is null && resp.Headers.TryGetValues("cf-ray", out var rv))
                {
                    // Only a header splitting into exactly two parts on '-' is used; any other
                    // shape keeps the plain "Cloudflare" label.
                    var p = rv.First().Split('-');
                    if (p.Length == 2) server = "Cloudflare (" + p[1] + ")";
                }
                continue; // descarta a 1ª amostra de aquecimento
            }
            samples.Add(sw.Elapsed.TotalMilliseconds);
            Progress?.Invoke(SpeedPhase.Ping, sw.Elapsed.TotalMilliseconds);
        }
        // Ten samples remain after the first is discarded, so the index is 5, the upper middle.
        double median = samples.Order().ElementAt(samples.Count / 2);
        // Samples above 3× the median are left out of the jitter only; e.g. median 20 ms drops a
        // 70 ms spike, while the median itself still counts it.
        var kept = samples.Where(x => x <= median * 3).ToList();
        // Jitter is the mean absolute difference between consecutive kept samples; with no pair it
        // is 0 rather than an empty-sequence error.
        double jitter = kept.Zip(kept.Skip(1), (a, b) => Math.Abs(b - a)).DefaultIfEmpty(0).Average();
        return (median, jitter, server);
    }

    /// <summary>
    /// <paramref name="worker"/> mantém um fluxo ocupado até o cancelamento e soma os bytes efetivos no contador.
    /// Taxa parcial a cada 0,5 s: (Δbytes · 8) / Δt; o total é a média depois do aquecimento. A fase acaba em PhaseDuration ou quando todos os fluxos acabam.
    /// </summary>
    private async Task<double> MeasureAsync(HttpClient http, SpeedPhase phase,
        Func<HttpClient, StrongBox<long>, CancellationToken, Task> worker, CancellationToken ct)
    {
        var bytes = new StrongBox<long>();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sw = Stopwatch.StartNew(); // começa com os workers
        var workers = Enumerable.Range(0, Streams).Select(_ => Task.Run(() => worker(http, bytes, stop.Token))).ToArray();

        long baseBytes = 0, lastBytes = 0;
        double baseSecs = 0, lastSecs = 0;
        bool warmed = false;
        while (sw.Elapsed < PhaseDuration)
        {
            // Cancelling ct throws here, so a cancelled test leaves the phase via exception and
            // the finally in RunAsync disposes the client.
            await Task.Delay(250, ct);
            var t = sw.Elapsed.TotalSeconds;
            var now = Interlocked.Read(ref bytes.Value);
            // The snapshot at the first tick past Warmup becomes the baseline, so the final rate
            // covers only the bytes after it.
            if (!warmed && sw.Elapsed >= Warmup) { warmed = true; baseBytes = now; baseSecs = t; } // TCP entra no slow start: zona fria, fora da conta
            // Live rate in Mbps: e.g. 3,000,000 bytes in 0.5 s gives 3e6·8/0.5/1e6 = 48 Mbps.
            if (t - lastSecs >= .5) { Progress?.Invoke(phase, ((now - lastBytes) * 8 / (t - lastSecs)) / 1e6); lastBytes = now; lastSecs = t; }
            if (workers.All(w => w.IsCompleted)) break;
        }
        // end and total are read before cancelling, so bytes from streams winding down are not
        // counted.
        double end = sw.Elapsed.TotalSeconds;
        var total = Interlocked.Read(ref bytes.Value);
        stop.Cancel(); // fase acabada: fluxos ainda abertos atrapalhariam a fase seguinte
        try { await Task.WhenAll(workers); } catch { }
        var fault = workers.FirstOrDefault(w => w.IsFaulted)?.Exception?.InnerException;
        // An error is thrown only when no byte arrived at all; partial data with faulted streams
        // still yields a rate.
        if (total == 0 && fault != null) throw fault; // nada chegou: rede morta
        // Sem aquecimento completo, conta a janela inteira.
        if (!warmed) { baseBytes = 0; baseSecs = 0; }
        // Dividing by at least 0.5 s keeps a very short phase from inflating or dividing by zero;
        // e.g. 100 MB after warmup over 8 s gives 100 Mbps.
        return Math.Max(0, (total - baseBytes) * 8 / Math.Max(.5, end - baseSecs)) / 1e6;
    }

    /// <summary>Download de 25 MB em loop numa conexão; para sozinho quando cancelado. O buffer é reusado; só importa quantos bytes chegaram.</summary>
    private async Task DownloadWorkerAsync(HttpClient http, StrongBox<long> bytes, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                using var resp = await http.GetAsync(DownUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                int r;
                // The count grows per read, not per finished response, so partial 25 MB downloads
                // still count when the phase is cancelled.
                while ((r = await stream.ReadAsync(buffer, ct)) > 0)
                    Interlocked.Add(ref bytes.Value, r);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* fim do teste */ }
    }

    /// <summary>8 MiB por POST, em loop. O contador sobe a cada 64 KiB enviado.</summary>
    private async Task UploadWorkerAsync(HttpClient http, StrongBox<long> bytes, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Eight repeats of the 1 MiB chunk make each POST 8 MiB, matching the length
                // reported by TryComputeLength.
                using var content = new CountingContent(UploadChunk, 8, bytes);
                using var resp = await http.PostAsync(UpUrl, content, ct);
                resp.EnsureSuccessStatusCode();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* fim do teste */ }
    }

    /// <summary>1 MiB de bytes aleatórios, gerado uma vez.</summary>
    private static readonly byte[] UploadChunk = MakeChunk();
    private static byte[] MakeChunk() { var c = new byte[1 << 20]; RandomNumberGenerator.Fill(c); return c; }

    /// <summary>Conta, a cada pedaço enviado, para o upload refletir a progressão real.</summary>
    private sealed class CountingContent : HttpContent
    {
        private readonly byte[] _chunk;
        private readonly int _repeat;
        private readonly StrongBox<long> _counter;

        public CountingContent(byte[] chunk, int repeat, StrongBox<long> counter)
        {
            _chunk = chunk; _repeat = repeat; _counter = counter;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            for (int r = 0; r < _repeat; r++)
                // Fatias pequenas para o contador acompanhar o envio real.
                for (int off = 0; off < _chunk.Length; off += 64 * 1024)
                {
                    await stream.WriteAsync(_chunk.AsMemory(off, Math.Min(64 * 1024, _chunk.Length - off)), ct);
                    // The counter rises only after each write completes, so it follows what the
                    // stream accepted.
                    Interlocked.Add(ref _counter.Value, Math.Min(64 * 1024, _chunk.Length - off));
                }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// A known length lets the request carry Content-Length instead of chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = (long)_chunk.Length * _repeat; return true; }
    }
}
