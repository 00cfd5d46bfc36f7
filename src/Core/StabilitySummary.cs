namespace ValroRio.Core;

/// <summary>Resumen de una via: paquetes, % de perdida, media y maximo de RTT. Lo que se le pasa en mano a IT.</summary>
public sealed record StabilitySummary(int Sent, int Lost, double? AvgMs, int MaxMs)
{
    /// <summary>
    /// No probes sent reports 0% instead of NaN.
    /// </summary>
    public double LossPct => Sent != 0 ? 100.0 * Lost / Sent : 0;
}
