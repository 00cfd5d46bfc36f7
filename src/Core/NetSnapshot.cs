namespace ValroRio.Core;

/// <summary>
/// Contadores do serviço desde o início do coletor (Boot muda a cada início): bytes por classe de
/// rede e, por programa, um long[6] na ordem de <see cref="AppSlot"/>. Viaja como uma linha JSON
/// por segundo pelo pipe.
/// </summary>
public sealed record NetSnapshot(
    string Boot,
    long LanRx, long LanTx,
    long PrivRx, long PrivTx,
    long InetRx, long InetTx,
    long Events,
    Dictionary<string, long[]> Apps);
