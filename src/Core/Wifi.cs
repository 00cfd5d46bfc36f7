/*
 * Reads this machine's Wi-Fi state through native WLAN calls and turns it into advice. ScanAsync
 * opens a client handle on a worker thread and picks one adapter. It can trigger a scan and wait,
 * then ReadConnection reads the current association and ReadBss reads the nearby radios. Each
 * native buffer is freed in its own finally, and the handle is closed last. The band of the
 * connected BSS entry replaces the channel-derived band. Analyze then works only on the resulting
 * WifiScan, grading signal, neighbour congestion, band, link rate and security.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ValroRio.Core;

/// <summary>
/// Wi-Fi radio scan through the native WLAN API (wlanapi.dll) — structure offsets mirror
/// WLAN_INTERFACE_INFO / WLAN_BSS_ENTRY from the Windows SDK.
/// </summary>
public static class Wifi
{
    const uint OpCurrentConnection = 7;
    const uint OpChannel = 8;
    const uint OpRssi = 0x10000102;
    const int StateConnected = 1;
    const uint ErrorAccessDenied = 5;
    const uint ErrorServiceNotActive = 1062;

    public const string LocationHelp =
        "O Windows bloqueou a lista de redes Wi-Fi. Ative em Configurações › Privacidade e segurança › Localização: " +
        "'Serviços de localização' e 'Permitir que aplicativos da área de trabalho acessem sua localização'.";

    [DllImport("wlanapi.dll")]
    static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiated, out nint handle);
    [DllImport("wlanapi.dll")]
    static extern uint WlanCloseHandle(nint handle, nint reserved);
    [DllImport("wlanapi.dll")]
    static extern uint WlanEnumInterfaces(nint handle, nint reserved, out nint list);
    [DllImport("wlanapi.dll")]
    static extern uint WlanQueryInterface(nint handle, ref Guid iface, uint opcode, nint reserved, out uint size, out nint data, out uint valueType);
    [DllImport("wlanapi.dll")]
    static extern uint WlanGetNetworkBssList(nint handle, ref Guid iface, nint ssid, uint bssType, [MarshalAs(UnmanagedType.Bool)] bool security, nint reserved, out nint list);
    [DllImport("wlanapi.dll")]
    static extern uint WlanScan(nint handle, ref Guid iface, nint ssid, nint ie, nint reserved);
    [DllImport("wlanapi.dll")]
    static extern void WlanFreeMemory(nint memory);

    /// <param name="rescan">Ask the adapter for a fresh scan and wait a few seconds for results.</param>
    public static Task<WifiScan> ScanAsync(bool rescan, CancellationToken ct = default) => Task.Run(async () =>
    {
        // ── open WLAN and find the adapter ───────────────────────────────────────
        var rc = WlanOpenHandle(2, nint.Zero, out _, out var h);
        // If opening fails there is no handle to close, so this returns before the try; a stopped
        // WLAN service gets its own message.
        if (rc != 0) return new WifiScan(null, [], rc == ErrorServiceNotActive
            ? "O serviço de Wi-Fi do Windows (WLAN AutoConfig) está desligado ou este computador não tem Wi-Fi."
            : "Wi-Fi indisponível neste computador.");
        try
        {
            if (WlanEnumInterfaces(h, nint.Zero, out var list) != 0)
                return new WifiScan(null, [], "Não foi possível listar as placas Wi-Fi.");
            Guid guid;
            string desc;
            int state;
            try
            {
                // The list begins with an item count and a current index (8 bytes). Each entry is
                // a 16-byte GUID, a 256-character UTF-16 description (512 bytes) and a 4-byte
                // state, so entries are 532 bytes apart and the state sits at +528.
                var count = Marshal.ReadInt32(list);
                if (count == 0) return new WifiScan(null, [], "Nenhuma placa Wi-Fi encontrada (computador no cabo?).");
                // prefer an adapter that is already associated
                var pick = 0;
                // The first adapter reporting connected wins; if none does, index 0 is used.
                for (var i = 0; i < count; i++)
                    if (Marshal.ReadInt32(list + 8 + i * 532 + 512 + 16) == StateConnected) { pick = i; break; }
                // GUID, description and state are copied out here because the finally below frees
                // the list they point into.
                var p = list + 8 + pick * 532;
                guid = Marshal.PtrToStructure<Guid>(p);
                desc = Marshal.PtrToStringUni(p + 16) ?? "";
                state = Marshal.ReadInt32(p + 512 + 16);
            }
            finally { WlanFreeMemory(list); }

            if (rescan)
            {
                // The return code is not checked, so the 4-second wait happens either way;
                // cancelling ct throws out of the delay, and the outer finally still closes the
                // handle.
                WlanScan(h, ref guid, nint.Zero, nint.Zero, nint.Zero); // async; results land in a few seconds
                await Task.Delay(4000, ct);
            }

            // Only a connected adapter is queried; otherwise current stays null and Analyze
            // reports no Wi-Fi connection.
            var current = state == StateConnected ? ReadConnection(h, guid, desc) : null;
            var (nets, note) = ReadBss(h, guid, current);
            // The connected BSS entry's frequency tells 6 GHz apart, which the channel number cannot.
            if (current != null && nets.FirstOrDefault(n => n.Connected) is { } bss) current = current with { Band = bss.Band };
            // An earlier note, such as one from ReadBss, is kept rather than replaced.
            if (current is { Ssid.Length: 0 } && note is null)
                note = LocationHelp; // connected, but Windows hides SSIDs without location permission
            return new WifiScan(current, nets, note);
        }
        finally { WlanCloseHandle(h, nint.Zero); }
    }, ct);

    static WifiConnection? ReadConnection(nint h, Guid guid, string desc)
    {
        // Any non-zero return code yields null, so the scan then has no current connection.
        var rc = WlanQueryInterface(h, ref guid, OpCurrentConnection, nint.Zero, out _, out var data, out _);
        if (rc != 0) return null;
        try
        {
            // ConnectionAttributes: state(4) mode(4) profile[256 wchar], then ssidLen(4)+ssid[32] bssType(4) bssid[6]+pad
            // phyType(4) phyIndex(4) quality(4) rxRate(4) txRate(4), then the security attributes
            // → offsets relative to +8 (after the state and mode fields)
            var ssidLen = Math.Clamp(Marshal.ReadInt32(data, 8 + 512), 0, 32);
            // ssidLen is clamped to 0–32, the size of the SSID field, before copying.
            var ssid = new byte[ssidLen];
            Marshal.Copy(data + 8 + 516, ssid, 0, ssidLen);
            var bssid = new byte[6];
            // The BSSID follows ssidLen(4), ssid(32) and bssType(4): 512 + 40 = 552.
            Marshal.Copy(data + 8 + 552, bssid, 0, 6);
            var phy = Marshal.ReadInt32(data, 8 + 560);
            var quality = Marshal.ReadInt32(data, 8 + 568);
            // Example: 866700 kbps becomes 866.7 Mbps.
            var receiveRate = Marshal.ReadInt32(data, 8 + 572) / 1000d; // kbps → Mbps
            var txRate = Marshal.ReadInt32(data, 8 + 576) / 1000d;
            var auth = Marshal.ReadInt32(data, 8 + 588); // authentication algorithm

            // RSSI comes from a separate query and may be null; Analyze then falls back to the
            // connected BSS entry or to quality.
            var rssi = QueryInt(h, guid, OpRssi);
            // Channel 0 makes BandOfChannel return "?", so neither band branch in Analyze runs
            // unless ScanAsync finds the connected BSS entry.
            var channel = QueryInt(h, guid, OpChannel) ?? 0;
            // SSID bytes are decoded as UTF-8, and the BSSID becomes colon-separated uppercase
            // hex.
            return new WifiConnection(desc, Encoding.UTF8.GetString(ssid), Mac(bssid), quality,
                rssi, receiveRate, txRate, Standard(phy), Security(auth), channel, BandOfChannel(channel));
        }
        finally { WlanFreeMemory(data); }
    }

    /// <summary>
    /// Returns the first 4 bytes of the query result, or null on any non-zero return code; the
    /// buffer is freed even if the read throws.
    /// </summary>
    static int? QueryInt(nint h, Guid guid, uint op)
    {
        var rc = WlanQueryInterface(h, ref guid, op, nint.Zero, out _, out var d, out _);
        if (rc != 0) return null;
        try
        {
            return Marshal.ReadInt32(d);
        }
        finally
        {
            WlanFreeMemory(d);
        }
    }

    static (List<WifiNetwork> nets, string? note) ReadBss(nint h, Guid guid, WifiConnection? current)
    {
        // Access denied is answered with LocationHelp and any other failure with a generic note;
        // both return an empty list.
        var rc = WlanGetNetworkBssList(h, ref guid, nint.Zero, 3 /* dot11_BSS_type_any */, false, nint.Zero, out var list);
        if (rc == ErrorAccessDenied)
            return ([], LocationHelp);
        if (rc != 0)
            return ([], "Não foi possível ler as redes próximas.");
        var nets = new List<WifiNetwork>();
        try
        {
            // The list starts with its total size and then the item count, so the count is at +4
            // and entries begin at +8, 360 bytes each.
            var count = Marshal.ReadInt32(list + 4);
            for (var i = 0; i < count; i++)
            {
                var p = list + 8 + i * 360; // WLAN_BSS_ENTRY
                // Offsets within an entry: SSID length and 32 SSID bytes at 0, BSSID at 40, RSSI
                // in dBm at 56, quality at 60 and centre frequency in kHz at 92. For example,
                // 2437000 kHz becomes 2437 MHz, which is channel 6.
                var ssidLen = Math.Clamp(Marshal.ReadInt32(p), 0, 32);
                var ssid = new byte[ssidLen];
                Marshal.Copy(p + 4, ssid, 0, ssidLen);
                var bssid = new byte[6];
                Marshal.Copy(p + 40, bssid, 0, 6);
                var rssi = Marshal.ReadInt32(p + 56);
                var quality = Marshal.ReadInt32(p + 60);
                var mhz = Marshal.ReadInt32(p + 92) / 1000;
                var mac = Mac(bssid);
                var ch = ChannelOf(mhz);
                // An entry is marked connected when its BSSID equals the current connection's
                // BSSID, ignoring case.
                nets.Add(new WifiNetwork(Encoding.UTF8.GetString(ssid), mac, rssi, quality, ch, BandOf(mhz), mhz,
                    current != null && string.Equals(mac, current.Bssid, StringComparison.OrdinalIgnoreCase)));
            }
        }
        finally { WlanFreeMemory(list); }
        // The connected entry comes first, then the rest from strongest to weakest.
        return (nets.OrderByDescending(n => n.Connected).ThenByDescending(n => n.Rssi).ToList(), null);
    }

    static string Mac(byte[] b) => string.Join(":", b.Select(x => x.ToString("X2")));

    /// <summary>
    /// Examples: 2437 → (2437−2407)/5 = 6; 5180 → 36; 5975 → 5 on 6 GHz. Frequencies outside these
    /// ranges return 0, which ChannelText shows as "?".
    /// </summary>
    public static int ChannelOf(int mhz) => mhz switch
    {
        >= 2412 and < 2484 => (mhz - 2407) / 5,
        2484 => 14,
        >= 5160 and < 5900 => (mhz - 5000) / 5,
        >= 5955 and < 7125 => (mhz - 5950) / 5,
        _ => 0
    };

    /// <summary>
    /// Only frequency decides the band, so 6 GHz channels are labelled correctly even though they
    /// reuse small numbers.
    /// </summary>
    public static string BandOf(int mhz) => mhz switch
    {
        < 3000 => "2,4 GHz",
        < 5925 => "5 GHz",
        _ => "6 GHz"
    };

    /// <summary>
    /// Derived from the channel number alone, so a 6 GHz connection reads as 2,4 or 5 GHz until
    /// ScanAsync takes the band of the connected BSS entry.
    /// </summary>
    static string BandOfChannel(int ch) => ch switch
    {
        >= 1 and <= 14 => "2,4 GHz",
        > 14 => "5 GHz",
        _ => "?"
    };

    /// <summary>
    /// Maps 802.11 PHY type values; any value not listed, including 9, shows "?".
    /// </summary>
    static string Standard(int phy) => phy switch
    {
        4 => "802.11a",
        5 => "802.11b",
        6 => "802.11g",
        7 => "Wi-Fi 4 (802.11n)",
        8 => "Wi-Fi 5 (802.11ac)",
        10 => "Wi-Fi 6 (802.11ax)",
        11 => "Wi-Fi 7 (802.11be)",
        _ => "?"
    };

    /// <summary>
    /// Values not listed show "?"; Analyze flags the open label and "WEP" as Bad.
    /// </summary>
    static string Security(int auth) => auth switch
    {
        1 => "Aberta (sem senha)",
        2 => "WEP",
        3 or 4 => "WPA",
        6 => "WPA2-Enterprise",
        7 => "WPA2",
        8 or 11 => "WPA3-Enterprise",
        9 => "WPA3",
        10 => "OWE",
        _ => "?"
    };

    /// <summary>Human label for a signal strength in dBm.</summary>
    public static (Level Level, string Label) SignalLabel(int rssi) => rssi switch
    {
        >= -55 => (Level.Ok, "Excelente"),
        >= -65 => (Level.Ok, "Bom"),
        >= -72 => (Level.Warn, "Razoável"),
        >= -80 => (Level.Bad, "Fraco"),
        _ => (Level.Bad, "Muito fraco")
    };

    /// <summary>Analysis of the scan: signal, congestion, band recommendation.</summary>
    public static List<Advice> Analyze(WifiScan scan)
    {
        var r = new List<Advice>();
        var c = scan.Current;
        if (c == null)
        {
            r.Add(new Advice(Level.Info, "Sem conexão Wi-Fi", "Este computador não está conectado por Wi-Fi (pode estar no cabo)."));
            return r;
        }
        // RSSI comes from the queried value first, then the connected BSS entry, then an estimate
        // from quality. For example, quality 60 gives 60/2−100 = −70 dBm.
        var rssi = c.Rssi ?? scan.Networks.FirstOrDefault(n => n.Connected)?.Rssi ?? QualityToRssi(c.Quality);
        // Example: −68 dBm is below −65 but at least −72, so it is Warn "Razoável" and the advice
        // with the repeater hint is chosen.
        var (sl, slabel) = SignalLabel(rssi);
        r.Add(sl == Level.Ok
            ? new Advice(Level.Ok, $"Sinal {slabel.ToLowerInvariant()} ({rssi} dBm)", "O sinal até o roteador está bom.")
            : new Advice(sl, $"Sinal {slabel.ToLowerInvariant()} ({rssi} dBm)",
                "Paredes, distância e eletrodomésticos enfraquecem o Wi-Fi. Aproxime-se do roteador ou use um repetidor/mesh; para PC fixo, o cabo é o ideal."));

        // Known radio endpoints (the home network) — everyone else counts as interference for us.
        var own = scan.Networks.Where(n => n.Ssid == c.Ssid && n.Ssid.Length > 0).Select(n => n.Bssid).ToList();
        // Neighbours exclude the connected entry, every BSSID carrying the same SSID, and any
        // BSSID that SameDevice ties to those. With an empty current SSID, own is empty and only
        // the connected entry is excluded.
        var neighbours = scan.Networks.Where(n => !n.Connected && !own.Contains(n.Bssid) &&
                                            !own.Any(o => SameDevice(o, n.Bssid))).ToList();

        // These branches compare exact band label strings; a "?" band enters neither.
        if (c.Band == "2,4 GHz")
        {
            // Any same-SSID radio off 2.4 GHz at −72 dBm or better qualifies, including a 6 GHz
            // one.
            var strong5 = scan.Networks.Where(n => n.Ssid == c.Ssid && n.Band != "2,4 GHz" && n.Rssi >= -72)
                .OrderByDescending(n => n.Rssi).FirstOrDefault();
            if (strong5 != null)
                r.Add(new Advice(Level.Warn, "Rede de 5 GHz disponível",
                    $"Seu roteador também transmite em 5 GHz com bom sinal ({strong5.Rssi} dBm, canal {strong5.Channel}). Em 5 GHz há menos interferência e mais velocidade."));
            else
                r.Add(new Advice(Level.Info, "Conectado em 2,4 GHz", "2,4 GHz alcança mais longe, mas é mais lento e sofre mais interferência. Se o roteador for dual band, prefira 5 GHz perto dele."));

            // 2.4 GHz channels less than 5 apart overlap: channel 6 counts neighbours on channels
            // 2–10 but not 1 or 11. Only neighbours stronger than −82 dBm count.
            var crowded = neighbours.Count(n => n.Band == "2,4 GHz" && Math.Abs(n.Channel - c.Channel) < 5 && n.Rssi > -82);
            // Picks whichever of 1, 6 and 11 has the smallest summed Weight; MinBy keeps the first
            // on ties, so channel 1 wins when nothing is nearby.
            var quiet = Channels24.MinBy(ch => neighbours.Where(n => n.Band == "2,4 GHz" && Math.Abs(n.Channel - ch) < 5)
                .Sum(n => Weight(n.Rssi)));
            if (crowded >= 5)
                r.Add(new Advice(Level.Warn, $"Canal {c.Channel} congestionado",
                    $"{crowded} redes vizinhas usam o mesmo canal ou canais sobrepostos." + (quiet != c.Channel ? $" O canal {quiet} está mais livre — dá para trocar no roteador." : "")));
            else
                r.Add(new Advice(Level.Ok, $"Canal {c.Channel} com pouca interferência", $"{crowded} redes vizinhas no mesmo trecho do espectro."));
        }
        else if (c.Band == "5 GHz")
        {
            // On 5 GHz only exact channel matches stronger than −85 dBm count, and three are
            // enough to warn.
            var crowded = neighbours.Count(n => n.Band == "5 GHz" && n.Channel == c.Channel && n.Rssi > -85);
            var quiet = Channels5.MinBy(ch => neighbours.Where(n => n.Band == "5 GHz" && n.Channel == ch).Sum(n => Weight(n.Rssi)));
            r.Add(crowded >= 3
                ? new Advice(Level.Warn, $"Canal {c.Channel} disputado", $"{crowded} redes vizinhas no mesmo canal. O canal {quiet} está mais livre.")
                : new Advice(Level.Ok, $"5 GHz no canal {c.Channel}", "Banda rápida e com pouca interferência."));
        }

        // Link rate: the real ceiling between the PC and the router.
        var link = Math.Min(c.RxMbps, c.TxMbps);
        // A rate of 0 gives no warning. Example: rx 144 and tx 65 give a link of 65, which warns.
        if (link > 0 && link < 72)
            r.Add(new Advice(Level.Warn, $"Velocidade do link Wi-Fi baixa ({link:0} Mbps)",
                "É o teto entre o computador e o roteador: mesmo com um plano maior, o Wi-Fi não passa disso. Costuma melhorar com sinal mais forte ou 5 GHz."));
        // StartsWith matches the open-network label produced by Security.
        if (c.Security.StartsWith("Aberta") || c.Security == "WEP")
            r.Add(new Advice(Level.Bad, "Rede sem proteção adequada", "Use WPA2 ou WPA3 com senha forte no roteador."));
        return r;
    }

    /// <summary>Mesh pods, extenders and multi-band radios of the same router share most octets of the BSSID.</summary>
    static bool SameDevice(string a, string b)
    {
        // Eq is only called after the length check below, so both arrays have six octets by then.
        var x = a.Split(':'); var y = b.Split(':');
        bool Eq(int i) => x[i].Equals(y[i], StringComparison.OrdinalIgnoreCase);
        if (x.Length != 6 || y.Length != 6) return false;
        // Two BSSIDs match if their first five octets agree, as AA:BB:CC:DD:EE:01 and
        // AA:BB:CC:DD:EE:05 do. They also match if octets 2, 3 and 5 agree.
        return (Eq(0) && Eq(1) && Eq(2) && Eq(3) && Eq(4)) || (Eq(1) && Eq(2) && Eq(4));
    }

    // Fallback when no RSSI is known: invert Windows' mapping quality = 2*(rssi+100).
    static int QualityToRssi(int q) => q / 2 - 100;
    /// <summary>
    /// Converts dBm to a linear weight: −50 gives 10^2.5 ≈ 316 and −70 gives 10^1.5 ≈ 31.6. Every
    /// 20 dB multiplies the weight by 10, so one strong neighbour outweighs many faint ones.
    /// </summary>
    static double Weight(int rssi) => Math.Pow(10, (rssi + 100) / 20.0);
    /// <summary>
    /// Only 1, 6 and 11 are offered as the quieter 2.4 GHz channel.
    /// </summary>
    static readonly int[] Channels24 = [1, 6, 11];
    /// <summary>
    /// A quieter 5 GHz channel is suggested only from this list.
    /// </summary>
    static readonly int[] Channels5 = [36, 40, 44, 48, 149, 153, 157, 161];
}
