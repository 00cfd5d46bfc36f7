using System.Net.Http.Json;
using System.Text.Json;
using ValroRio.Central;
using ValroRio.Core;

namespace ValroRio;

/// <summary>Envia relatórios e textos para o painel central. O WhatsApp segue como plano B
/// quando o painel não está configurado.</summary>
public sealed class CentralClient
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private bool _busy;
    /// <summary>Texto curto do último envio, se quiser mostrar em algum lugar.</summary>
    public string Status { get; private set; } = "Não configurado";
    public event Action? StatusChanged;

    private static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "?";

    /// <summary>Manda o uso por hora das últimas 48 horas, os eventos de rota e quedas e as medições
    /// de velocidade desde o último envio, os gateways atuais e, se ativado, os aplicativos mais usados.</summary>
    public async Task SendReportAsync()
    {
        var s = App.Settings;
        // Without panel settings nothing is sent, and the status is reset so the screen never
        // shows a stale "Enviado" message.
        if (!s.CentralConfigured) { SetStatus("Não configurado"); return; }
        // Overlapping calls are dropped rather than queued, so a report can't be posted twice with
        // the same watermarks.
        if (_busy) return;
        _busy = true;
        try
        {
            var now = DateTime.Now;
            // The window ends one hour ahead so the current, still-open hour is included.
            var usage = App.Usage.Hourly(now.AddHours(-48), now.AddHours(1))
                .Select(h => new UsageHourDto(new DateTimeOffset(h.Hour), h.Totals.Down, h.Totals.Up,
                                              h.Totals.LanDown, h.Totals.LanUp))
                .ToList();
            // só o que aconteceu DEPOIS do último envio
            var events = App.Routes.Events.Where(e => e.Time > s.CentralLastEvent)
                .Select(e => new EventDto(new DateTimeOffset(e.Time), e.Target, e.Kind, e.Detail))
                .Concat(App.Stability.Events.Where(e => e.Start > s.CentralLastEvent)
                    .Select(e => new EventDto(new DateTimeOffset(e.Start), e.Where, "Queda de internet", $"{e.DurationText}. {e.Detail}")))
                .ToList();
            // Only speed tests newer than the stored watermark are sent, so each test goes out
            // once.
            var speeds = App.Speed.Items.Where(r => r.Time > s.CentralLastSpeed)
                .Select(r => new SpeedDto(new DateTimeOffset(r.Time), r.Server, r.DownMbps, r.UpMbps, r.PingMs, r.JitterMs))
                .ToList();
            var report = new ReportDto(
                s.DeviceId, s.DeviceName, s.CustomerCode, Version,
                System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                RouteWatcher.CurrentGateways(), App.NetService.Latest is not null, usage, events, speeds,
                s.CentralSendApps ? App.AppUsage.TopApps(DateTime.Today, 30) : null);

            // A timeout after 30 seconds raises an exception, which the catch below turns into a
            // status message.
            using var resp = await _http.SendAsync(Request(HttpMethod.Post, "/api/v1/report", report));
            // On failure the watermarks are left alone, so the same events and speeds are sent
            // again next time.
            if (!resp.IsSuccessStatusCode)
            {
                SetStatus(resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "Token recusado pelo painel"
                                                                                     : $"Erro do painel: {(int)resp.StatusCode}");
                return;
            }
            // Watermarks move forward only after the panel accepts the report, and only when there
            // was something new, so an empty send keeps the previous value.
            if (events.Count > 0) s.CentralLastEvent = events.Max(e => e.Time).LocalDateTime;
            if (speeds.Count > 0) s.CentralLastSpeed = speeds.Max(e => e.Time).LocalDateTime;
            s.Save();
            SetStatus("Enviado às " + DateTime.Now.ToString("HH:mm"));
        }
        catch (Exception ex) { SetStatus("Sem conexão com o painel: " + ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>Traceroute até um ponto que travou — lentidão ponto a ponto na rota.</summary>
    public Task<string> SendMtrAsync(MtrSession mtr) =>
        SendTextAsync($"MTR {mtr.Target} ({mtr.Address})", mtr.ToText());

    /// <summary>Texto livre para o suporte — traceroute, recado, o que o técnico quiser mandar.</summary>
    public async Task<string> SendTextAsync(string title, string text)
    {
        var s = App.Settings;
        if (!s.CentralConfigured)
            return "O painel central não está configurado (veja Ajustes). Use 'Copiar relatório' e envie pelo WhatsApp.";
        // This method never throws; every outcome comes back as text to show to the technician.
        try
        {
            var dto = new MtrDto(s.DeviceId, DateTimeOffset.Now, title, text);
            using var resp = await _http.SendAsync(Request(HttpMethod.Post, "/api/v1/mtr", dto));
            return resp.IsSuccessStatusCode ? "Enviado ao suporte." : $"O painel recusou o envio ({(int)resp.StatusCode}).";
        }
        catch (Exception ex) { return "Não foi possível enviar: " + ex.Message; }
    }

    private HttpRequestMessage Request(HttpMethod method, string path, object body)
    {
        var s = App.Settings;
        // The trailing slash is trimmed from the base URL so that joining it with a path starting
        // with '/' never produces a double slash.
        return new HttpRequestMessage(method, s.CentralUrl.TrimEnd('/') + path)
        {
            Content = JsonContent.Create(body),
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", s.CentralToken.Trim()) },
        };
    }

    private void SetStatus(string text) { Status = text; StatusChanged?.Invoke(); }
}
