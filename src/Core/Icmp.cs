using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValroRio.Core;

/// <summary>Uma resposta (ou a falta dela) a um eco ICMP com TTL definido.</summary>
public sealed record ProbeResult(ProbeStatus Status, IPAddress? From, int RttMs)
{
    /// <summary>O destino ou um roteador no caminho respondeu, com tempo medido.</summary>
    public bool Responded => Status is ProbeStatus.Reply or ProbeStatus.TtlExpired;
}

/// <summary>Ecos ICMP (ping com TTL), traceroute e resolução de nomes para MTR, rotas e estabilidade.</summary>
public static class Icmp
{
    private static readonly byte[] Payload = new byte[32];

    public static async Task<ProbeResult> ProbeAsync(IPAddress ip, int ttl, int timeoutMs)
    {
        try
        {
            using var ping = new Ping();
            var sw = Stopwatch.StartNew();
            var reply = await ping.SendPingAsync(ip, timeoutMs, Payload, new PingOptions(ttl, true));
            sw.Stop();
            var status = reply.Status switch
            {
                IPStatus.Success => ProbeStatus.Reply,
                IPStatus.TtlExpired or IPStatus.TimeExceeded => ProbeStatus.TtlExpired,
                IPStatus.DestinationHostUnreachable or IPStatus.DestinationNetworkUnreachable or IPStatus.DestinationUnreachable
                    or IPStatus.DestinationPortUnreachable or IPStatus.DestinationProtocolUnreachable => ProbeStatus.Unreachable,
                IPStatus.TimedOut => ProbeStatus.Timeout,
                _ => ProbeStatus.Error,
            };
            if (status is ProbeStatus.Timeout or ProbeStatus.Error) return new ProbeResult(status, null, 0);
            // O Ping informa 0 ms para TTL expirado; o tempo medido aqui é o da volta do roteador.
            int rtt = status == ProbeStatus.Reply ? (int)reply.RoundtripTime : (int)sw.ElapsedMilliseconds;
            return new ProbeResult(status, reply.Address, rtt);
        }
        catch (PingException) { return new ProbeResult(ProbeStatus.Error, null, 0); }
    }

    /// <summary>Um resultado por TTL a partir de 1, terminando na resposta do destino.</summary>
    public static async Task<ProbeResult[]> TraceAsync(IPAddress ip, int maxHops, int timeoutMs)
    {
        var all = await Task.WhenAll(Enumerable.Range(1, maxHops).Select(t => ProbeAsync(ip, t, timeoutMs)));
        int end = EndIndex(all);
        return end >= 0 ? all[..(end + 1)] : all;
    }

    /// <summary>Índice da primeira resposta de eco (o destino), ou -1.</summary>
    public static int EndIndex(ProbeResult[] results) => Array.FindIndex(results, r => r.Status == ProbeStatus.Reply);

    public static async Task<IPAddress> ResolveAsync(string name, CancellationToken ct)
    {
        if (IPAddress.TryParse(name, out var literal)) return literal;
        var all = await Dns.GetHostAddressesAsync(name, ct);
        return all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.FirstOrDefault()
            ?? throw new SocketException((int)SocketError.HostNotFound);
    }

    public static async Task<string?> ReverseAsync(IPAddress ip)
    {
        try { return (await Dns.GetHostEntryAsync(ip)).HostName; }
        catch { return null; }
    }
}
