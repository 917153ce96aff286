using System.Diagnostics;
using System.Text;
using BriraTec.Core.Search;

namespace BriraTec.Modules.Search;

/// <summary>
/// The module's own file index: the folders and the files of the chosen extensions under the
/// roots, found by a walk and kept in a snapshot file. Load reads only the snapshot's header, so
/// startup stays quick; the entries are read by WarmUp or by the first search.
/// </summary>
public sealed class FileIndex
{
    private const string SnapshotMagic = "BTIDX1";
    private readonly object _sync = new();
    private IReadOnlyList<FileIndexEntry> _entries = Array.Empty<FileIndexEntry>();
    // 已读过文件头、条目还没读入内存的快照
    private string? _unreadSnapshot;
    private int _count;
    private int _building;
    private int _buildingCount;

    public int Count => Volatile.Read(ref _count);

    public bool IsBuilding => Volatile.Read(ref _building) == 1;

    /// <summary>Entries found so far by the running build.</summary>
    public int BuildingCount => Volatile.Read(ref _buildingCount);

    public bool IsLoaded { get; private set; }

    /// <summary>Local time at which the current entries were built.</summary>
    public DateTime IndexedAt { get; private set; }

    /// <summary>Reads the snapshot's header; a missing file leaves the index unloaded.</summary>
    public void Load(string snapshotPath)
    {
        if (!File.Exists(snapshotPath)) return;
        using var reader = OpenSnapshot(snapshotPath, out var indexedAt, out var count);
        lock (_sync)
        {
            _entries = Array.Empty<FileIndexEntry>();
            _unreadSnapshot = snapshotPath;
            Volatile.Write(ref _count, count);
            IndexedAt = indexedAt;
            IsLoaded = true;
        }
    }

    /// <summary>Reads the entries of a loaded snapshot into memory; does nothing once they are there.</summary>
    public void WarmUp(string snapshotPath)
    {
        lock (_sync)
        {
            if (_unreadSnapshot is null) return;
            using var reader = OpenSnapshot(snapshotPath, out _, out var count);
            var entries = new List<FileIndexEntry>(count);
            for (var i = 0; i < count; i++)
                entries.Add(new FileIndexEntry(reader.ReadString(), reader.ReadInt64(),
                    new DateTime(reader.ReadInt64(), DateTimeKind.Utc), reader.ReadBoolean()));
            _entries = entries;
            _unreadSnapshot = null;
        }
    }

    private IReadOnlyList<FileIndexEntry> Entries
    {
        get
        {
            lock (_sync)
            {
                if (_unreadSnapshot is not null) WarmUp(_unreadSnapshot);
                return _entries;
            }
        }
    }

    /// <summary>
    /// Walks the roots into a new entry list and swaps it in at the end, so the old entries stay
    /// searchable meanwhile; gives the entry count. A build with a time budget keeps what it found
    /// when the time is up and writes no snapshot, as it may not cover the roots.
    /// </summary>
    public async Task<int> BuildAsync(IEnumerable<string> roots, string snapshotPath, Action<int>? progress,
        CancellationToken cancellationToken, IReadOnlySet<string> extensions, TimeSpan? timeBudget = null)
    {
        if (Interlocked.CompareExchange(ref _building, 1, 0) != 0)
            throw new InvalidOperationException("索引正在建立中");
        try
        {
            Volatile.Write(ref _buildingCount, 0);
            var entries = new List<FileIndexEntry>();
            var indexedAt = DateTime.Now;
            await Task.Run(() =>
            {
                Walk(roots, extensions, true, entries, timeBudget, cancellationToken, count =>
                {
                    Volatile.Write(ref _buildingCount, count);
                    if (count % 1000 == 0) progress?.Invoke(count);
                });
                indexedAt = DateTime.Now;
                if (timeBudget is null) WriteSnapshot(snapshotPath, entries, indexedAt);
            }, cancellationToken);
            lock (_sync)
            {
                _entries = entries;
                _unreadSnapshot = null;
                Volatile.Write(ref _count, entries.Count);
                IndexedAt = indexedAt;
                IsLoaded = true;
            }
            progress?.Invoke(entries.Count);
            return entries.Count;
        }
        finally
        {
            Volatile.Write(ref _building, 0);
        }
    }

    /// <summary>Matches the keyword as filters.Scope says, then filters.Match.</summary>
    public SearchResponse Search(string keyword, SearchFilters? filters, int maxResults, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var entries = Entries;
        var hits = new List<FileIndexEntry>();
        var timedOut = false;
        for (var i = 0; i < entries.Count; i++)
        {
            if (i % 4096 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (clock.Elapsed > timeout)
                {
                    timedOut = true;
                    break;
                }
            }
            if (IsHit(entries[i], keyword, filters)) hits.Add(entries[i]);
        }
        return Respond(hits, keyword, maxResults, clock, timedOut);
    }

    /// <summary>Walks the roots now for the files of filters.Extensions, without touching the index.</summary>
    public SearchResponse SearchLive(IEnumerable<string> roots, string keyword, SearchFilters filters, int maxResults,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var found = new List<FileIndexEntry>();
        var extensions = (filters.Extensions ?? new List<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var completed = Walk(roots, extensions, false, found, timeout, cancellationToken);
        return Respond(found.Where(entry => IsHit(entry, keyword, filters)).ToList(), keyword, maxResults, clock, !completed);
    }

    private static bool IsHit(FileIndexEntry entry, string keyword, SearchFilters? filters) =>
        (keyword.Length == 0
         || (filters?.Scope == SearchMatchScope.FileName ? entry.FileName : entry.Path)
            .Contains(keyword, StringComparison.OrdinalIgnoreCase))
        && (filters?.Match(entry) ?? true);

    private static SearchResponse Respond(List<FileIndexEntry> hits, string keyword, int maxResults, Stopwatch clock,
        bool timedOut)
    {
        // 名称以关键词开头的排在前面，其余按修改时间从新到旧
        var results = hits
            .OrderBy(entry => entry.FileName.StartsWith(keyword, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenByDescending(entry => entry.Modified)
            .Take(maxResults)
            .Select(entry => new SearchResult(entry.Path, entry.FileName, Path.GetDirectoryName(entry.Path) ?? "",
                entry.IsDirectory, entry.Modified.ToLocalTime(), entry.SizeDisplay, entry.ModifiedDisplay))
            .ToList();
        var note = hits.Count > maxResults ? $"共找到 {hits.Count:N0} 项，只显示前 {maxResults:N0} 项" : null;
        return new SearchResponse(results, null, clock.ElapsedMilliseconds, timedOut, note);
    }

    /// <summary>
    /// Adds the folders (when asked) and the files with the given extensions under the roots.
    /// Folders that can't be read are skipped and links to folders are not followed. Returns false
    /// when the time limit stopped the walk.
    /// </summary>
    private static bool Walk(IEnumerable<string> roots, IReadOnlySet<string> extensions, bool withFolders,
        List<FileIndexEntry> found, TimeSpan? limit, CancellationToken cancellationToken, Action<int>? added = null)
    {
        var clock = Stopwatch.StartNew();
        var pending = new Stack<DirectoryInfo>(roots.Select(root => new DirectoryInfo(root)));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (clock.Elapsed > limit) return false;
            FileSystemInfo[] children;
            try
            {
                children = pending.Pop().GetFileSystemInfos();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                continue;
            }
            foreach (var child in children)
            {
                if (child is DirectoryInfo folder)
                {
                    if (!folder.Attributes.HasFlag(FileAttributes.ReparsePoint)) pending.Push(folder);
                    if (!withFolders) continue;
                    found.Add(new FileIndexEntry(folder.FullName, 0, folder.LastWriteTimeUtc, true));
                }
                else if (extensions.Contains(Path.GetExtension(child.Name).TrimStart('.').ToLowerInvariant()))
                    found.Add(new FileIndexEntry(child.FullName, ((FileInfo)child).Length, child.LastWriteTimeUtc, false));
                else
                    continue;
                added?.Invoke(found.Count);
            }
        }
        return true;
    }

    private static BinaryReader OpenSnapshot(string path, out DateTime indexedAt, out int count)
    {
        var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
        try
        {
            if (reader.ReadString() != SnapshotMagic) throw new InvalidDataException("无法识别的索引快照：" + path);
            indexedAt = new DateTime(reader.ReadInt64(), DateTimeKind.Utc).ToLocalTime();
            count = reader.ReadInt32();
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    private static void WriteSnapshot(string path, IReadOnlyList<FileIndexEntry> entries, DateTime indexedAt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        using (var writer = new BinaryWriter(File.Create(temp), Encoding.UTF8))
        {
            writer.Write(SnapshotMagic);
            writer.Write(indexedAt.ToUniversalTime().Ticks);
            writer.Write(entries.Count);
            foreach (var entry in entries)
            {
                writer.Write(entry.Path);
                writer.Write(entry.Size);
                writer.Write(entry.Modified.Ticks);
                writer.Write(entry.IsDirectory);
            }
        }
        // 先写临时文件再替换，中途退出也不会毁掉旧快照
        File.Move(temp, path, true);
    }
}
