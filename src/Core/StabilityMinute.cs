namespace ValroRio.Core;

/// <summary>Estadistica de UN minuto por cada via del test de estabilidad.</summary>
public sealed class StabilityMinute
{
    /// <summary>
    /// Each array holds one slot per path, indexed 0 to 2.
    /// </summary>
    public int[] Sent { get; set; } = new int[3];
    public int[] Lost { get; set; } = new int[3];
    public long[] RttSum { get; set; } = new long[3];
    public int[] RttMax { get; set; } = new int[3];

    public double LossPct(int i) => Sent[i] != 0 ? 100.0 * Lost[i] / Sent[i] : 0;
    /// <summary>
    /// Averages over answered probes only. All lost (60 sent, 60 lost) gives null rather than
    /// dividing by zero.
    /// </summary>
    public double? Avg(int i) => Sent[i] - Lost[i] > 0 ? (double)RttSum[i] / (Sent[i] - Lost[i]) : null;
}
