namespace ValroRio.Core;

/// <summary>Vetana en la que el minuto se aleja de la norma: pico de perdida, RTT elevado o un segundo sin respuesta ("fue una subida").</summary>
public sealed record StabilityEvent(DateTime Start, DateTime End, string Where, string Detail)
{
    public TimeSpan Duration => End - Start;
    /// <summary>
    /// No year shown; the separators follow the current culture.
    /// </summary>
    public string StartText => Start.ToString("dd/MM HH:mm:ss");
    /// <summary>
    /// Under 60 s shows whole seconds, under an hour minutes, else hours: 90 s gives "1.5 min",
    /// 7200 s gives "2.0 h".
    /// </summary>
    public string DurationText => Duration.TotalSeconds < 60 ? $"{Duration.TotalSeconds:0} s" : Duration.TotalMinutes < 60 ? $"{Duration.TotalMinutes:0.0} min" : $"{Duration.TotalHours:0.0} h";
}
