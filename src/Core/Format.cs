namespace ValroRio.Core;

/// <summary>Human units used everywhere in the UI: rates in bits/s (networking), sizes in bytes (storage).</summary>
public static class Format
{
    /// <summary>Bit rate as SI bits/s with at most two decimals, e.g. "3.65 Kbps", "980 bps".</summary>
    public static string Bits(double bytesPerSecond)
    {
        double bits = bytesPerSecond * 8;
        string[] units = ["bps", "Kbps", "Mbps", "Gbps"];
        var i = 0;
        while (bits >= 1000 && i < units.Length - 1) { bits /= 1000; i++; }
        // Plain bits/s are whole numbers; scaled units show one or two decimals, e.g. 456.25
        // bytes/s gives "3.65 Kbps".
        return i == 0 ? $"{bits:0} {units[i]}" : $"{bits:0.0#} {units[i]}";
    }

    /// <summary>Byte count with binary-prefix suffix and at most two decimals, e.g. "3.52 MB", "812 B".</summary>
    public static string Bytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var i = 0;
        // Stops at TB, so larger values stay in TB with a coefficient of 1024 or more.
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        return i == 0 ? $"{bytes:0} {units[i]}" : $"{bytes:0.00} {units[i]}";
    }
}
