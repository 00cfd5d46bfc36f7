namespace ValroRio;

/// <summary>Resumo de um ensaio de PING: média, variação (jitter), pico e perdas (%).</summary>
public sealed record PingStats(int Sent, int Lost, double? Avg, double? Jitter, int Max)
{
    /// <summary>
    /// With zero pings sent the loss is reported as 0% instead of dividing by zero.
    /// </summary>
    public double LossPct => Sent == 0 ? 0 : 100.0 * Lost / Sent;

    /// <summary>
    /// Avg is null when no reply came back, for example 4 of 4 pings lost.
    /// </summary>
    public string Text => Avg is null
        ? $"sem resposta ({Lost}/{Sent} perdidos)"
        : $"{Avg:0} ms em média · variação {Jitter:0.0} ms · pico {Max} ms · perda {LossPct:0.#}%";
}
