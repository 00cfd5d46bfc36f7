/*
 * Keeps speed test results newest first in memory and mirrors them to a JSON file in the data
 * directory; Load appends the saved list, while Add prepends, trims and rewrites the file.
 */
using System.Text.Json;

namespace ValroRio.Core;

public sealed class SpeedHistory
{
    private static string FilePath => Path.Combine(AppSettings.DataDir, "speedtests.json");
    private readonly List<SpeedResult> _items = new();
    public IReadOnlyList<SpeedResult> Items => _items;
    public void Load()
    {
        // Read or parse errors are swallowed and leave the list as it was; calling Load twice
        // appends the entries twice.
        try { if (File.Exists(FilePath)) _items.AddRange(JsonSerializer.Deserialize<List<SpeedResult>>(File.ReadAllText(FilePath)) ?? new()); } catch { }
    }
    public void Add(SpeedResult r)
    {
        _items.Insert(0, r);
        // Keeps the 200 newest results by dropping from the tail.
        if (_items.Count > 200) _items.RemoveRange(200, _items.Count - 200);
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(_items)); } catch { }
    }
}
