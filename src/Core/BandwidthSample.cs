namespace ValroRio.Core;

/// <summary>One sample, emitted at the settle point.</summary>
public readonly record struct BandwidthSample(
    System.DateTime Time,
    double DownBps, double UpBps,
    long DownBytes, long UpBytes,          // non-LAN bytes in the sample window
    double LanDownBps, double LanUpBps,
    long LanDownBytes, long LanUpBytes,
    bool Split,
    NetSnapshot Snapshot);
