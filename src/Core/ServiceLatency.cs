/*
 * Measures how quickly services can be reached by timing DNS resolution and TCP connections, and
 * keeps the outcome in a bindable result. MeasureAsync fills a ServiceResult in steps. It resolves
 * the host once, with a literal IP skipping DNS. It makes one untimed warm-up connection and then
 * times the requested number of connections, each capped at 2 s. The median is graded into a level
 * and note, consecutive differences give the jitter, and failed attempts are counted alongside.
 * Refresh then tells bound views that every property changed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ValroRio.Core;

/// <summary>Um serviço para medir: nome, categoria, domínio e porta TCP (443 na maioria).</summary>
public sealed record ServiceTarget(string Name, string Category, string Host, int Port = 443);

/// <summary>Resultado de um serviço: DNS, latência mediana, variação e nota do que se vê ao usar.</summary>
public sealed class ServiceResult(ServiceTarget target) : INotifyPropertyChanged
{
    public ServiceTarget Target { get; } = target;
    public string Name => Target.Name;
    public string Category => Target.Category;
    public string Ip { get; internal set; } = "—";
    public double? DnsMs { get; internal set; }
    public double? Ms { get; internal set; }
    public double? JitterMs { get; internal set; }
    public int Fails { get; internal set; }
    public int Samples { get; internal set; }
    public Level Level { get; internal set; } = Level.Info;
    public string Status { get; internal set; } = "Aguardando";

    public string MsText => Ms is double m ? $"{m:0} ms" : "—";
    public string JitterText => JitterMs is double j ? $"{j:0.0} ms" : "—";
    public string DnsText => DnsMs is double d ? $"{d:0} ms" : "—";
    /// <summary>
    /// Shows "—" before any measurement and afterwards failures over attempts, for example "2/5".
    /// </summary>
    public string FailText => Samples == 0 ? "—" : $"{Fails}/{Samples}";
    public static Func<Level, object>? BrushFor { get; set; }
    /// <summary>
    /// Stays null until BrushFor is assigned; BrushFor maps a level to the object the view uses.
    /// </summary>
    public object? Brush => BrushFor?.Invoke(Level);

    public event PropertyChangedEventHandler? PropertyChanged;
    internal void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

/// <summary>
/// Mede a latência do jeito que afeta uso real: DNS + handshake TCP (tempo de conexão) e
/// falhas — por isso latência e queda aparecem juntas.
/// </summary>
public static class ServiceLatency
{
    /// <summary>Padrão embutido — "WhatsApp, Instagram, TikTok, YouTube, Netflix…".</summary>
    public static readonly ServiceTarget[] Defaults =
    [
        new("WhatsApp", "Mensagens", "web.whatsapp.com"),
        new("Instagram", "Redes sociais", "www.instagram.com"),
        new("TikTok", "Redes sociais", "www.tiktok.com"),
        new("YouTube", "Vídeo", "www.youtube.com"),
        new("Netflix", "Vídeo", "www.netflix.com"),
        new("Google Meet", "Chamadas", "meet.google.com"),
        new("Microsoft Teams", "Chamadas", "teams.microsoft.com"),
        new("Zoom", "Chamadas", "zoom.us"),
        new("Steam", "Jogos", "store.steampowered.com"),
        new("Epic Games", "Jogos", "www.epicgames.com"),
        new("Riot Games (Brasil)", "Jogos", "br1.api.riotgames.com"),
        new("AWS São Paulo (servidores de jogos)", "Jogos", "dynamodb.sa-east-1.amazonaws.com"),
        new("Google", "Referência", "www.google.com"),
        new("Cloudflare", "Referência", "1.1.1.1"),
    ];

    /// <summary>Nota em português do que o tempo de conexão representa.</summary>
    public static (Level Level, string Note) Grade(double ms) => ms < 40 ? (Level.Ok, "Ótimo") : ms < 80 ? (Level.Ok, "Bom") : ms < 150 ? (Level.Warn, "Lento") : (Level.Bad, "Ruim");

    public static async Task MeasureAsync(ServiceResult r, int samples, CancellationToken ct)
    {
        r.Status = "Testando…"; r.Refresh(); r.Fails = 0; r.Samples = samples;

        // DNS — resolve o endereço e guarda o tempo para mostrar.
        IPAddress ip;
        try
        {
            var sw = Stopwatch.StartNew();
            // Only IPv4 addresses are requested, and the first is used. A lookup slower than 5 s
            // throws TimeoutException, and like an empty result it lands in the general catch as a
            // DNS failure.
            ip = IPAddress.TryParse(r.Target.Host, out var lit) ? lit
                : (await Dns.GetHostAddressesAsync(r.Target.Host, AddressFamily.InterNetwork, ct).WaitAsync(TimeSpan.FromSeconds(5), ct)).First();
            // Literal addresses report no DNS time.
            r.DnsMs = IPAddress.TryParse(r.Target.Host, out _) ? null : sw.Elapsed.TotalMilliseconds;
            r.Ip = ip.ToString();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { r.Fails = samples; r.Ms = r.JitterMs = r.DnsMs = null; r.Ip = "—"; r.Level = Level.Bad; r.Status = "Falha no DNS"; r.Refresh(); return; }

        // The warm-up result is discarded and counts as neither a sample nor a failure.
        await ConnectAsync(ip, r.Target.Port, ct);   // aquece a rota
        var times = new List<double>();
        for (int i = 0; i < samples; i++)
        {
            ct.ThrowIfCancellationRequested();
            double? ms = await ConnectAsync(ip, r.Target.Port, ct);
            if (ms is { } t) times.Add(t); else r.Fails++;
        }
        // Reached when every attempt failed or samples was 0, leaving no time to grade.
        if (times.Count == 0) { r.Ms = r.JitterMs = null; r.Level = Level.Bad; r.Status = "Sem conexão"; }
        else
        {
            // Takes the sorted value at index count / 2, the upper middle for even counts: [10,
            // 20, 30, 40] gives 30.
            r.Ms = times.Order().ElementAt(times.Count / 2);
            // Jitter is the mean absolute difference between consecutive samples in measuring
            // order: [20, 30, 25] gives (10 + 5) / 2 = 7.5, and a single sample gives 0.
            r.JitterMs = times.Zip(times.Skip(1), (a, b) => Math.Abs(b - a)).DefaultIfEmpty(0).Average();
            var (level, note) = Grade(r.Ms!.Value);
            if (r.Fails > 0 && level == Level.Ok) level = Level.Warn;   // latência boa, mas falhando
            r.Level = level;
            // A result with failures reads, for example, "Bom · 2 falha(s)".
            r.Status = r.Fails > 0 ? $"{note} · {r.Fails} falha(s)" : note;
        }
        r.Refresh();
    }

    /// <summary>SYN → SYN-ACK (tempo de conexão), com timeout. Null em falha/timeout.</summary>
    private static async Task<double?> ConnectAsync(IPAddress ip, int port, CancellationToken ct)
    {
        // Each attempt uses a new socket that is disposed on return, so every sample is a full new
        // handshake.
        using var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        // Each attempt gets its own 2 s deadline linked to the caller's token. Hitting the
        // deadline returns null, while caller cancellation is rethrown by the filter below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(2000);
        var sw = Stopwatch.StartNew();
        try
        {
            await s.ConnectAsync(new IPEndPoint(ip, port), timeout.Token);
            return sw.Elapsed.TotalMilliseconds;   // ConnectAsync completa no fim do handshake
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
}
