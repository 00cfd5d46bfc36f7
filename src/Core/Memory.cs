/*
 * Reads system-wide physical and commit memory through a Win32 call, adds up per-process memory by
 * program name, flags two known cases of excessive memory use, and asks Windows to trim process
 * working sets. TopPrograms produces the input that KnownLeak checks: one ProcMem per name, sorted
 * by working set. TopPrograms and FreeAsync both sample Status. TopPrograms uses it for
 * percentages, and FreeAsync takes a sample before and after trimming.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ValroRio.Core;

/// <summary>
/// One row per program name after grouping. Count is how many processes shared the name, and the
/// byte sizes are their sums.
/// </summary>
public sealed record ProcMem(string Name, int Count, long WorkingSet, long Private, double PctOfTotal)
{
    public string CountText => Count.ToString();
    public string WorkingSetText => Format.Bytes(WorkingSet);
    public string PrivateText => Format.Bytes(Private);
    public string PctText => $"{PctOfTotal:0.0}%";
}

/// <summary>
/// Memória física (carga em %, total e disponível) e comprometida (em uso e limite), em bytes.
/// </summary>
public sealed record MemStatus(int LoadPct, long Total, long Available, long CommitUsed, long CommitLimit)
{
    public long Used => Total - Available;
}

public static class MemoryInfo
{
    private const uint ProcessQueryLimited = 0x1000;
    private const uint ProcessSetQuota = 0x0100;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile;
        public ulong TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(nint process);

    public static MemStatus Status()
    {
        // The Win32 call reads Length to learn the structure size, so it must be set before the
        // call, and the struct must keep the native field order.
        var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        GlobalMemoryStatusEx(ref m);
        // The page-file fields are reported as commit figures: used is total minus available, and
        // the limit is the total.
        return new MemStatus((int)m.MemoryLoad, (long)m.TotalPhys, (long)m.AvailPhys,
            (long)(m.TotalPageFile - m.AvailPageFile), (long)m.TotalPageFile);
    }

    public static List<ProcMem> TopPrograms(int max)
    {
        long total = Status().Total;
        // Case-insensitive keys merge processes whose names differ only by case. A missing key
        // yields the default tuple (0, 0, 0), so the first process with a given name starts its
        // sums from zero.
        var groups = new Dictionary<string, (int N, long WS, long Pv)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Process ids 0 and 4 are left out. A process that exits or denies access while it
                // is being read throws, and the empty catch skips it. Every Process object is
                // disposed either way.
                if (p.Id == 0 || p.Id == 4) continue;
                string name = p.ProcessName;
                groups.TryGetValue(name, out var g);
                groups[name] = (g.N + 1, g.WS + p.WorkingSet64, g.Pv + p.PrivateMemorySize64);
            }
            catch { }
            finally { p.Dispose(); }
        }
        // The percentage is working set over total physical memory; for example, 2 GiB of 8 GiB
        // gives 25.0. It is 0 if the total reads as 0. Rows are sorted by working set, not by
        // private bytes, before taking max.
        return groups.Select(kv => new ProcMem(kv.Key, kv.Value.N, kv.Value.WS, kv.Value.Pv,
                total > 0 ? 100.0 * kv.Value.WS / total : 0))
            .OrderByDescending(x => x.WorkingSet).Take(max).ToList();
    }

    /// <summary>
    /// Returns a user message for the first matching case, or null if none matches. dwm is checked
    /// before search, so at most one message comes back. For search, only the first of the two
    /// names found in the list is compared. For example, dwm private bytes of 1,600,000,000 exceed
    /// 1,572,864,000 and trigger the message.
    /// </summary>
    public static string? KnownLeak(IEnumerable<ProcMem> programs)
    {
        var list = programs.ToList();
        // 1500 MiB (1,572,864,000 bytes).
        const long leakLimit = 1500L << 20;
        var dwm = list.FirstOrDefault(p => p.Name.Equals("dwm", StringComparison.OrdinalIgnoreCase));
        if (dwm is not null && dwm.Private > leakLimit)
            return $"O gerenciador de janelas do Windows (dwm) está reservando {dwm.PrivateText} — o normal é menos de 500 MB. " +
                   "É um vazamento conhecido de alguns drivers de vídeo (principalmente Intel). Reiniciar o computador resolve na hora; " +
                   "atualizar o driver de vídeo resolve de vez.";
        var search = list.FirstOrDefault(p => p.Name.Equals("SearchHost", StringComparison.OrdinalIgnoreCase)
                                              || p.Name.Equals("SearchIndexer", StringComparison.OrdinalIgnoreCase));
        if (search is not null && search.Private > leakLimit)
            return $"A pesquisa do Windows ({search.Name}) está reservando {search.PrivateText}, bem acima do normal. Reiniciar o computador resolve.";
        return null;
    }

    // Libera o que cada programa não está usando agora (não fecha nada).
    public static async Task<(int Programs, long Freed)> FreeAsync()
    {
        long before = Status().Available;
        // The enumeration and the Win32 calls run on the thread pool. The count includes only
        // processes where EmptyWorkingSet returned true, and processes that cannot be opened are
        // skipped.
        int count = await Task.Run(() =>
        {
            int n = 0;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == 0 || p.Id == 4 || Skip.Contains(p.ProcessName)) continue;
                    nint h = OpenProcess(ProcessQueryLimited | ProcessSetQuota, false, p.Id);
                    if (h == nint.Zero) continue;
                    // The handle is closed in finally whether trimming succeeds or fails.
                    try { if (EmptyWorkingSet(h)) n++; }
                    finally { CloseHandle(h); }
                }
                catch { }
                finally { p.Dispose(); }
            }
            return n;
        });
        await Task.Delay(800);
        long after = Status().Available;
        // Freed is the rise in available physical memory between the two samples, clamped at 0, so
        // other activity on the machine also shows up in it. For example, 3.0 GB before and 3.4 GB
        // after gives 0.4 GB, and a drop gives 0.
        return (count, Math.Max(0, after - before));
    }

    /// <summary>
    /// These names are matched case-insensitively, in addition to the process id check.
    /// </summary>
    private static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
        { "Idle", "System", "Registry", "Memory Compression", "Secure System" };
}
