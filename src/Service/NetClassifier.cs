using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ValroRio.Core;

namespace ValroRio.Service {
/// <summary>
/// Classifica a ponta de uma conexão que não é este computador: rede local (sub-redes das placas,
/// link-local, multicast, broadcast), privada fora do enlace (RFC1918, ULA) ou internet.
/// </summary>
public sealed class NetClassifier {
    private volatile List<(IPAddress Address, int Prefix)>? _local;

    public NetClassifier() {
        // Os endereços e prefixos das placas são relidos na próxima classificação após uma mudança.
        NetworkChange.NetworkAddressChanged += (_, _) => _local = null;
    }

    public NetClass Classify(IPAddress source, IPAddress destination) {
        source = Plain(source);
        destination = Plain(destination);
        var local = _local ??= LocalAddresses();
        bool srcLocal = local.Any(l => l.Address.Equals(source));
        bool dstLocal = local.Any(l => l.Address.Equals(destination));
        if (srcLocal && dstLocal) {
            return NetClass.Ignore;
        }
        var remote = srcLocal ? destination : source;
        if (IPAddress.IsLoopback(remote) || remote.Equals(IPAddress.Any) || remote.Equals(IPAddress.IPv6Any)) {
            return NetClass.Ignore;
        }
        if (remote.Equals(IPAddress.Broadcast) || remote.IsIPv6LinkLocal || remote.IsIPv6Multicast
            || local.Any(l => SameSubnet(l.Address, remote, l.Prefix))) {
            return NetClass.Lan;
        }
        var b = remote.GetAddressBytes();
        if (remote.AddressFamily == AddressFamily.InterNetwork) {
            if (b[0] == 169 && b[1] == 254 || b[0] >= 224 && b[0] <= 239) {
                return NetClass.Lan;
            }
            if (b[0] == 10 || b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168) {
                return NetClass.Private;
            }
        }
        else if ((b[0] & 0xFE) == 0xFC) {
            return NetClass.Private;
        }
        return NetClass.Internet;
    }

    private static IPAddress Plain(IPAddress a) => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;

    private static bool SameSubnet(IPAddress a, IPAddress b, int prefix) {
        if (a.AddressFamily != b.AddressFamily || IPAddress.IsLoopback(a)) {
            return false;
        }
        var x = a.GetAddressBytes();
        var y = b.GetAddressBytes();
        for (int bit = 0; bit < prefix; bit++) {
            int mask = 0x80 >> (bit % 8);
            if ((x[bit / 8] & mask) != (y[bit / 8] & mask)) {
                return false;
            }
        }
        return true;
    }

    private static List<(IPAddress, int)> LocalAddresses() {
        try {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => (Plain(u.Address), u.PrefixLength)).ToList();
        }
        catch {
            return new List<(IPAddress, int)>();
        }
    }
}
}
