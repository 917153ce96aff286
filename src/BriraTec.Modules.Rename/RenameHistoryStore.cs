/*
 * Keeps undo batches as one JSON list, newest first, in a single file. Each member reloads the
 * file under a lock, changes the list and rewrites the whole file. Add keeps at most 20 batches
 * and TakeLast pops the newest. A missing or unreadable file reads as an empty list, so the next
 * write replaces a damaged file. The lock only orders calls made through this one instance.
 */
using System.IO;
using System.Text.Json;

namespace BriraTec.Modules.Rename;

/// <summary>
/// 撤销历史。每次执行追加一批，最多保留 20 批。
/// 存储于数据目录下的 rename-history.json。
/// </summary>
public sealed class RenameHistoryStore
{
    private const int MaxBatches = 20;

    private readonly string _path;
    private readonly object _lock = new();

    public RenameHistoryStore(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "rename-history.json");
    }

    /// <summary>追加一批重命名记录（最新在前）。</summary>
    public void Add(RenameBatch batch)
    {
        lock (_lock)
        {
            var list = LoadLocked();
            list.Insert(0, batch);
            // Oldest batches sit at the end: with 21 batches, one is removed from index 20.
            if (list.Count > MaxBatches)
                list.RemoveRange(MaxBatches, list.Count - MaxBatches);
            SaveLocked(list);
        }
    }

    /// <summary>取出并移除最近一批，供撤销使用；没有则返回 null。</summary>
    public RenameBatch? TakeLast()
    {
        lock (_lock)
        {
            var list = LoadLocked();
            if (list.Count == 0) return null;
            var last = list[0];
            list.RemoveAt(0);
            SaveLocked(list);
            return last;
        }
    }

    public int Count
    {
        // Reads and parses the whole file on each access.
        get { lock (_lock) return LoadLocked().Count; }
    }

    private List<RenameBatch> LoadLocked()
    {
        if (!File.Exists(_path)) return [];
        try
        {
            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<List<RenameBatch>>(json) ?? [];
        }
        catch
        {
            return []; // 历史损坏不影响主流程
        }
    }

    private void SaveLocked(List<RenameBatch> list)
    {
        var dir = Path.GetDirectoryName(_path);
        // Creates the data directory on first save so the write does not fail on a fresh install.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(_path, JsonSerializer.Serialize(list, options));
    }
}

public sealed record RenameRecord(string Original, string Renamed);

public sealed record RenameBatch(DateTime Time, List<RenameRecord> Entries);
