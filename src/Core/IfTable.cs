using System.Runtime.InteropServices;
using System.Text;

namespace ValroRio.Core;

/// <summary>Uma placa de rede da tabela do IP Helper, com os contadores de octetos.</summary>
public sealed record IfInfo(Guid Id, string Alias, string Description, uint Type, bool Up, bool Hardware, bool Filter,
    ulong InUcast, ulong OutUcast, ulong InNonUcast, ulong OutNonUcast);

/// <summary>Tabela de placas do IP Helper (GetIfTable2): MIB_IF_ROW2 de 1352 bytes a partir do byte 8.</summary>
public static class IfTable
{
    private const int RowSize = 1352;
    private const uint Loopback = 24, Tunnel = 131;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIfTable2(out IntPtr table);
    [DllImport("iphlpapi.dll")]
    private static extern void FreeMibTable(IntPtr table);

    public static List<IfInfo> Read()
    {
        var list = new List<IfInfo>();
        if (GetIfTable2(out var table) != 0) return list;
        int count;
        byte[] b;
        try
        {
            count = Marshal.ReadInt32(table);
            b = new byte[8 + count * RowSize];
            Marshal.Copy(table, b, 0, b.Length);
        }
        finally { FreeMibTable(table); }

        for (var i = 0; i < count; i++)
        {
            var p = 8 + i * RowSize;
            var flags = b[p + 1152];   // bit 0: placa física; bit 1: filtro
            list.Add(new IfInfo(
                new Guid(b.AsSpan(p + 12, 16)),
                Text(b, p + 28), Text(b, p + 542),
                BitConverter.ToUInt32(b, p + 1128),
                BitConverter.ToUInt32(b, p + 1156) == 1,
                (flags & 1) != 0, (flags & 2) != 0,
                BitConverter.ToUInt64(b, p + 1256),
                BitConverter.ToUInt64(b, p + 1320),
                BitConverter.ToUInt64(b, p + 1264) + BitConverter.ToUInt64(b, p + 1272),
                BitConverter.ToUInt64(b, p + 1328) + BitConverter.ToUInt64(b, p + 1336)));
        }
        return list;
    }

    /// <summary>WCHAR[257] terminado em zero.</summary>
    private static string Text(byte[] b, int offset)
    {
        var s = Encoding.Unicode.GetString(b, offset, 514);
        var end = s.IndexOf('\0');
        return end >= 0 ? s[..end] : s;
    }

    /// <summary>Placa de verdade: nem loopback, nem túnel, nem linha de filtro.</summary>
    public static bool IsSelectable(IfInfo i) => i.Type != Loopback && i.Type != Tunnel && !i.Filter;

    /// <summary>"Todas as conexões físicas ativas": selecionável, conectada e física.</summary>
    public static bool IsAutoCounted(IfInfo i) => IsSelectable(i) && i.Up && i.Hardware;
}
