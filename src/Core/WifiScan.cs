namespace ValroRio.Core;

/// <summary>One BSS — a specific radio at a specific location. An ESSID (SSID) usually has several;
/// the location you're sitting at decides which one you connect to.</summary>
public sealed record WifiNetwork(string Ssid, string Bssid, int Rssi, int Quality, int Channel, string Band, int FreqMhz, bool Connected)
{
    public string SignalText => $"{Rssi} dBm";
    public string QualityText => $"{Quality}%";
    /// <summary>
    /// Channel 0 or a negative channel is shown as "?".
    /// </summary>
    public string ChannelText => Channel > 0 ? Channel.ToString() : "?";
    /// <summary>
    /// An empty SSID denotes a hidden network. The label is Portuguese, matching the rest of the UI
    /// text.
    /// </summary>
    public string SsidText => Ssid.Length > 0 ? Ssid : "(rede oculta)";
    public string Mark => Connected ? "●" : "";
}

/// <summary>Snapshot of the adapter's current association — what the Monitor shows live.</summary>
public sealed record WifiConnection(string Adapter, string Ssid, string Bssid, int Quality, int? Rssi, double RxMbps, double TxMbps, string Standard, string Security, int Channel, string Band);

/// <summary>
/// Error carries the scan failure text. Current is null when the adapter has no association.
/// </summary>
public sealed record WifiScan(WifiConnection? Current, List<WifiNetwork> Networks, string? Error);
