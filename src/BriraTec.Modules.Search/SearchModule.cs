/*
 * Wraps a FileIndex as a host module and manages its snapshot, rebuilds, searches and saved
 * keywords. Initialize loads the on-disk snapshot, then picks one of four paths: an immediate
 * quick-plus-full build, a delayed full rebuild, or a plain warm-up. It also subscribes to
 * settings changes, so that edits to roots, extensions or network inclusion start a debounced
 * rebuild. All builds go through BuildIndexCoreAsync, which shares one cancellation source with
 * CancelBuildIndex and Dispose. Search queries the persistent index and adds a live scan for
 * requested extensions that are not indexed, within one eight-second budget. Settings, history and
 * favorites are read through _host, so before Initialize or OpenWindow these members fall back to
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BriraTec.Core.Modules;
using BriraTec.Core.Search;

namespace BriraTec.Modules.Search;

[BriraTecModule("search", "文件搜索", "本地自研索引的全盘文件搜索", "0.2.0", 100, Order = 2)]
public sealed class SearchModule : ModuleBase, IHomeCardProvider, IWindowModule, IDisposable
{
    /// <summary>
    /// The single index instance; the file at SnapshotPath is its persisted form, loaded in
    /// Initialize and rewritten by each build.
    /// </summary>
    private readonly FileIndex _index = new();
    private IModuleHost? _host;
    /// <summary>
    /// Cancellation source for the current build, replaced at the start of every build and
    /// cancelled by CancelBuildIndex and Dispose.
    /// </summary>
    private CancellationTokenSource? _buildCts;
    /// <summary>
    /// Debounce source for settings-triggered rebuilds; each qualifying change cancels the pending
    /// one and creates a new source.
    /// </summary>
    private CancellationTokenSource? _settingsDebounceCts;
    /// <summary>
    /// Kept in a field so that Dispose can unsubscribe the same delegate instance.
    /// </summary>
    private EventHandler<SettingsChangedEventArgs>? _settingsChanged;
    /// <summary>
    /// Roots from the most recent ResolveRoots call; stays empty until a build or a live search
    /// resolves them, and EngineStatus shows it.
    /// </summary>
    private IReadOnlyList<string> _lastRoots = Array.Empty<string>();

    internal IModuleHost? Host => _host;

    /// <summary>
    /// Passes the current snapshot path to the index; Initialize schedules the same call five
    /// seconds after a fresh snapshot loads.
    /// </summary>
    public void WarmUp()
    {
        _index.WarmUp(SnapshotPath);
    }
    private SearchWindow? _window;
    /// <summary>
    /// Set only by MigrateSearchPolicy, so that Initialize rebuilds under the new policy even when
    /// an old snapshot loaded.
    /// </summary>
    private bool _policyMigrationNeeded;
    public int IndexedCount => _index.Count;

    public bool IsBuildingIndex => _index.IsBuilding;

    public int BuildingCount => _index.BuildingCount;

    public bool IsBuildCancellationRequested => _buildCts?.IsCancellationRequested ?? false;

    public FileIndex Index => _index;

    /// <summary>
    /// Without a host this falls back to the working directory; with DataDirectory D:\data it gives
    /// D:\data\index\files.idx.
    /// </summary>
    private string SnapshotPath => Path.Combine(_host?.DataDirectory ?? ".", "index", "files.idx");

    public override void Initialize(IModuleHost host)
    {
        _host = host;
        // Runs before the snapshot load so that the rebuild decision below can see
        // _policyMigrationNeeded.
        MigrateSearchPolicy(host);
        try
        {
            // If creating the folder or loading fails, the error is only logged and the index
            // stays unloaded, which leads to the first rebuild branch below.
            Directory.CreateDirectory(Path.Combine(host.DataDirectory, "index"));
            _index.Load(SnapshotPath);
        }
        catch (Exception ex)
        {
            host.Logger.Error("加载文件索引失败", ex);
        }

        // Branches in order: no snapshot or a policy migration gives an immediate quick-plus-full
        // build, a snapshot older than seven days gives a delayed full rebuild, and anything else
        // only warms up. All are fire-and-forget tasks.
        if (!_index.IsLoaded)
            _ = Task.Run(BuildBootstrapThenFullAsync);
        else if (_policyMigrationNeeded)
            _ = Task.Run(BuildBootstrapThenFullAsync);
        else if (DateTime.Now - _index.IndexedAt > TimeSpan.FromDays(7))
            _ = Task.Run(async () =>
            {
                // 延后 5 分钟再重建，避免刚启动就抢占磁盘 IO
                await Task.Delay(TimeSpan.FromMinutes(5));
                await BuildIndexAsync();
            });
        else
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                _index.WarmUp(SnapshotPath);
            });

        // Only the three keys that change the index scope react here; keys such as previewEnabled,
        // history and favorites pass through untouched.
        _settingsChanged = (_, args) =>
        {
            if (args.ModuleId != "search" || args.Key is not ("indexRoots" or "includeNetwork" or "indexExtensions")) return;
            // Replacing the token means a burst of changes yields one rebuild, started two seconds
            // after the last change.
            _settingsDebounceCts?.Cancel();
            _settingsDebounceCts?.Dispose();
            _settingsDebounceCts = new CancellationTokenSource();
            var token = _settingsDebounceCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), token);
                    // A change that arrives while a build runs makes BuildIndexCoreAsync return at
                    // once, so it does not queue a second build.
                    if (!token.IsCancellationRequested) await BuildIndexAsync();
                }
                catch (OperationCanceledException) { }
            }, token);
        };
        host.Settings.Changed += _settingsChanged;
    }

    public override object CreateMainView() => new SearchPanel(this);

    public void OpenWindow(IModuleHost host)
    {
        // Keeps a host already set by Initialize and fills it only when missing.
        _host ??= host;
        // A live window is restored from minimized and activated instead of opening a second one;
        // the Closed handler clears the field so the next call creates a new window.
        if (_window is { IsLoaded: true })
        {
            if (_window.WindowState == System.Windows.WindowState.Minimized)
                _window.WindowState = System.Windows.WindowState.Normal;
            _window.Activate();
            return;
        }
        _window = new SearchWindow(this);
        _window.Closed += (_, _) => _window = null;
        _window.Show();
    }

    public HomeCardInfo GetHomeCard() => new(
        Icon: "🔍", Title: "文件搜索", Description: "统一条件筛选与文件预览",
        Order: 2, Color: "#FF10B981", Category: "文件");

    // ===== 配置 =====
    public bool IncludeNetworkDrives => _host?.Settings.Get<bool>("search", "includeNetwork", false) ?? false;
    public string IndexRootsText => _host?.Settings.Get<string>("search", "indexRoots", "") ?? "";
    public string IndexExtensionsText => _host?.Settings.Get<string>("search", "indexExtensions", SearchIndexDefaults.CommonExtensionsText)
        ?? SearchIndexDefaults.CommonExtensionsText;
    /// <summary>
    /// Falls back to the default set when the stored text parses to nothing, so builds and searches
    /// never get an empty extension set.
    /// </summary>
    public IReadOnlySet<string> IndexExtensions
    {
        get
        {
            var set = SearchIndexDefaults.ParseExtensions(IndexExtensionsText);
            return set.Count > 0 ? set : SearchIndexDefaults.ParseExtensions(SearchIndexDefaults.CommonExtensionsText);
        }
    }
    public bool PreviewEnabled => _host?.Settings.Get<bool>("search", "previewEnabled", true) ?? true;
    public void SetPreviewEnabled(bool enabled) => _host?.Settings.Set("search", "previewEnabled", enabled);
    /// <summary>保存并返回索引范围是否发生了变化。</summary>
    public bool SaveIndexSettings(string roots, string extensionsText, bool includeNetwork)
    {
        // Roots are trimmed and extensions are normalized, with empty extensions replaced by the
        // defaults; changed is computed from the stored values before any write.
        if (_host is null) return false;
        var normalizedRoots = (roots ?? "").Trim();
        var normalizedExtensions = SearchIndexDefaults.NormalizeExtensions(extensionsText);
        if (normalizedExtensions.Length == 0) normalizedExtensions = SearchIndexDefaults.CommonExtensionsText;
        var changed =
            !string.Equals(_host.Settings.Get<string>("search", "indexRoots", ""), normalizedRoots, StringComparison.Ordinal)
            || _host.Settings.Get<bool>("search", "includeNetwork", false) != includeNetwork
            || !string.Equals(_host.Settings.Get<string>("search", "indexExtensions", SearchIndexDefaults.CommonExtensionsText), normalizedExtensions, StringComparison.Ordinal);
        if (!string.Equals(_host.Settings.Get<string>("search", "indexRoots", ""), normalizedRoots, StringComparison.Ordinal))
            _host.Settings.Set("search", "indexRoots", normalizedRoots); // 内容真变了才触发 Changed，避免重建返回时陷入重建死循环
        // Like the roots key above, each key is written only when it differs, so unchanged keys
        // raise no Changed event.
        if (_host.Settings.Get<bool>("search", "includeNetwork", false) != includeNetwork)
            _host.Settings.Set("search", "includeNetwork", includeNetwork);
        if (!string.Equals(_host.Settings.Get<string>("search", "indexExtensions", SearchIndexDefaults.CommonExtensionsText), normalizedExtensions, StringComparison.Ordinal))
            _host.Settings.Set("search", "indexExtensions", normalizedExtensions);
        return changed;
    }

    /// <summary>解析索引根目录：用户自定义 → 或全部固定盘（含/不含网络盘）。</summary>
    public IReadOnlyList<string> ResolveRoots()
    {
        // Splits on ';' and trims, then keeps only existing directories. With "D:\work; X:\gone"
        // where X:\gone is absent, the result is D:\work. If none remain, all drives are used
        // instead.
        var custom = (_host?.Settings.Get<string>("search", "indexRoots", "") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(Directory.Exists).ToList();
        if (custom.Count > 0)
        {
            _lastRoots = custom;
            return custom;
        }
        // Takes ready fixed drives, and network drives only when includeNetwork is on.
        var roots = DriveInfo.GetDrives()
            .Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || (IncludeNetworkDrives && d.DriveType == DriveType.Network)))
            .Select(d => d.RootDirectory.FullName)
            .ToList();
        _lastRoots = roots;
        return roots;
    }

    /// <summary>
    /// 首屏快速索引只覆盖最常见、体积最小的用户目录；它让文件搜索尽快可用，
    /// 之后仍会在后台建立完整范围的持久索引。当前版本不把 C 盘整盘作为快速结果，
    /// 否则 AppData、WindowsApps 等系统目录会明显拖慢首屏可用时间。
    /// </summary>
    private IReadOnlyList<string> ResolveQuickRoots()
    {
        var result = new List<string>();
        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments })
        {
            var path = Environment.GetFolderPath(folder);
            if (path.Length > 0 && Directory.Exists(path)) result.Add(path);
        }

        // Downloads is built from the user profile path, and is added only if it exists.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads)) result.Add(downloads);
        // OneDrive folders come from environment variables and are skipped when unset, blank or
        // missing on disk.
        foreach (var envName in new[] { "OneDrive", "OneDriveCommercial" })
        {
            var value = Environment.GetEnvironmentVariable(envName);
            if (!string.IsNullOrWhiteSpace(value) && Directory.Exists(value)) result.Add(value);
        }

        // 用户显式指定的本地索引根目录也纳入首屏快索引（如 D:\项目\...）；
        // UNC 网络共享（\\server\share）保留此前的快索引排除行为，避免卡首屏。
        var configured = (_host?.Settings.Get<string>("search", "indexRoots", "") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(Directory.Exists)
            .Where(path => !path.StartsWith(@"\\", StringComparison.Ordinal))
            .Where(path => !IsNetworkPath(path));
        result.AddRange(configured);

        var compact = new List<string>();
        foreach (var root in result.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path.Length))
        {
            var candidate = root.TrimEnd('\\') + '\\';
            if (compact.Any(existing => candidate.StartsWith(existing.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)))
                continue;
            compact.Add(root);
        }
        return compact;
    }

    /// <summary>
    /// A path counts as network when the drive type of its root is Network; an empty root or any
    /// exception returns false.
    /// </summary>
    private static bool IsNetworkPath(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root)) return false;
            var drive = new DriveInfo(root);
            return drive.DriveType == DriveType.Network;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// One-time migration gated by indexPolicyVersion. It resets extensions to the defaults and
    /// turns network drives off, with an absent flag read as true so it is written false. It then
    /// stamps version 1 and flags a rebuild.
    /// </summary>
    private void MigrateSearchPolicy(IModuleHost host)
    {
        if (host.Settings.Get<int>("search", "indexPolicyVersion", 0) >= 1) return;
        if (!string.Equals(
                host.Settings.Get<string>("search", "indexExtensions", ""),
                SearchIndexDefaults.CommonExtensionsText,
                StringComparison.Ordinal))
        {
            host.Settings.Set("search", "indexExtensions", SearchIndexDefaults.CommonExtensionsText);
        }
        if (host.Settings.Get<bool>("search", "includeNetwork", true))
            host.Settings.Set("search", "includeNetwork", false);
        host.Settings.Set("search", "indexPolicyVersion", 1);
        _policyMigrationNeeded = true;
    }

    public IReadOnlyList<string> CurrentRoots => _lastRoots;

    /// <summary>局域网共享（UNC 路径）没有盘符，索引不到——这是它纯自研后最容易感知的缺口。</summary>
    public static string NetworkHint =>
        "局域网共享盘（\\\\服务器\\共享）本身没有盘符，要让它也能被搜到：\n" +
        "① 如果已经「映射网络驱动器」（比如 Z:），并勾选了包含网络盘，会自动一起索引；\n" +
        "② 没映射的话，在「文件搜索 → 搜索设置 → 添加网络位置」里填 \\\\服务器\\共享（可再点「浏览…」补上层目录）。";

    /// <summary>
    /// Logs failures as warnings because Initialize does not await this task; the result string is
    /// discarded.
    /// </summary>
    private async Task BuildBootstrapThenFullAsync()
    {
        try
        {
            await BuildIndexCoreAsync(null, bootstrap: true);
        }
        catch (Exception ex)
        {
            _host?.Logger.Warn("首屏快速索引失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Count is the number of items indexed so far, Elapsed is the time since the build started,
    /// and Message is display text.
    /// </summary>
    public readonly record struct IndexBuildProgress(int Count, TimeSpan Elapsed, string Message);

    /// <summary>重建索引（后台）。返回结果描述。</summary>
    public Task<string> BuildIndexAsync(Action<IndexBuildProgress>? progress = null)
        => BuildIndexCoreAsync(progress, bootstrap: false);

    /// <summary>
    /// Only signals the token; the build stops when the index observes it, and BuildIndexCoreAsync
    /// then returns the cancelled message.
    /// </summary>
    public void CancelBuildIndex() => _buildCts?.Cancel();

    private async Task<string> BuildIndexCoreAsync(Action<IndexBuildProgress>? progress, bool bootstrap)
    {
        // A call made while a build is running returns a notice instead of starting a parallel
        // build.
        if (_index.IsBuilding) return "索引正在建立中，请稍候…";

        var sw = Stopwatch.StartNew();
        var previous = _index.Count;
        // Any earlier source is cancelled before a new one replaces it.
        _buildCts?.Cancel();
        _buildCts = new CancellationTokenSource();
        var ct = _buildCts.Token;
        // Read once so that the quick pass and the full pass use the same extension set.
        var extensions = IndexExtensions;

        // The quick pass runs only when no snapshot loaded. It writes to the same snapshot path
        // with an eight-second time span. Its exceptions are not caught here, so they skip the
        // full pass and reach the caller.
        if (bootstrap && !_index.IsLoaded)
        {
            var quickRoots = ResolveQuickRoots();
            if (quickRoots.Count > 0)
            {
                progress?.Invoke(new IndexBuildProgress(0, TimeSpan.Zero,
                    "正在建立首屏快速索引（桌面 / 文档 / 下载 / 指定目录）…"));
                await _index.BuildAsync(
                    quickRoots,
                    SnapshotPath,
                    null,
                    ct,
                    extensions,
                    TimeSpan.FromSeconds(8));
                progress?.Invoke(new IndexBuildProgress(_index.Count, sw.Elapsed,
                    $"快速索引已可用：{_index.Count:N0} 项，完整索引继续后台建立…"));
            }
        }

        var roots = ResolveRoots().ToList();
        // Returns a message without building when there are no custom roots and no ready drives.
        if (roots.Count == 0) return "没有可索引的磁盘（未找到固定磁盘）";

        progress?.Invoke(new IndexBuildProgress(0, TimeSpan.Zero,
            "正在建立索引（" + string.Join("、", roots.Select(Path.GetPathRoot)) + "），首次需要几分钟…"));
        try
        {
            var count = await _index.BuildAsync(roots, SnapshotPath, n =>
            {
                if (progress is null) return;
                var elapsed = sw.Elapsed;
                // Compares against the count before the build. With 200,000 previous and n at
                // 50,000, this gives 25%. The long math avoids int overflow, and the cap of 999
                // bounds the figure when the new index outgrows the old one.
                var percent = previous > 0
                    ? $"（约占上次 {previous:N0} 项的 {Math.Min(999, n * 100L / previous)}%）"
                    : "";
                progress(new IndexBuildProgress(n, elapsed,
                    $"正在建立索引：已索引 {n:N0} 项{percent} · 用时 {elapsed.TotalSeconds:0} 秒"));
            }, ct, extensions);
            return $"索引完成，共 {count:N0} 项";
        }
        catch (OperationCanceledException)
        {
            return "索引已取消";
        }
        catch (Exception ex)
        {
            return "索引失败：" + ex.Message;
        }
    }

    public SearchResponse Search(string keyword, SearchFilters? filters = null, CancellationToken cancellationToken = default)
    {
        // Returns an empty response with a notice instead of throwing while no snapshot is loaded.
        if (!_index.IsLoaded)
            return new SearchResponse(Array.Empty<SearchResult>(),
                "索引未就绪：首次使用正在后台建立索引，请稍候或点击「建立索引」", 0, false);
        var stopwatch = Stopwatch.StartNew();
        var response = _index.Search(keyword, filters, 2000, TimeSpan.FromSeconds(8), cancellationToken);
        var indexedExtensions = IndexExtensions;
        // Lists the requested extensions that are outside the indexed set; with no extension
        // filter the list is empty and the index response is returned unchanged.
        var unindexedExtensions = filters?.Extensions?
            .Where(extension => !indexedExtensions.Contains(extension))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();
        if (unindexedExtensions.Count == 0) return response;

        // 主索引保持高优先级且严格受 8 秒限制；不在索引范围内的后缀做短时临时补扫，
        // 这样既遵守“只索引设置里选择的后缀”，又不偷偷扩大持久索引。
        var remaining = TimeSpan.FromSeconds(8) - stopwatch.Elapsed;
        if (remaining <= TimeSpan.Zero)
            return response with { TimedOut = true, Note = "主索引搜索已达到 8 秒上限，特殊后缀临时扫描未开始" };

        // Copies every filter except extensions, which are narrowed to the unindexed ones.
        var extraFilters = new SearchFilters
        {
            Extensions = unindexedExtensions,
            MinSize = filters?.MinSize,
            MaxSize = filters?.MaxSize,
            FromDate = filters?.FromDate,
            ToDate = filters?.ToDate,
            Drive = filters?.Drive,
            Scope = filters?.Scope ?? SearchMatchScope.All
        };
        // Scans the full resolved roots live, which also refreshes _lastRoots.
        var extra = _index.SearchLive(ResolveRoots(), keyword, extraFilters, 2000, remaining, cancellationToken);
        // Merges the two result sets and dedupes by path ignoring case, with index results
        // winning. Names that start with the keyword sort first, then newer files, and the list is
        // capped at 2000 as each source is.
        var combined = response.Results
            .Concat(extra.Results)
            .GroupBy(result => result.FullPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(result => result.FileName.StartsWith(keyword, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenByDescending(result => result.Modified)
            .Take(2000)
            .ToList();
        stopwatch.Stop();
        var extensions = string.Join("、", unindexedExtensions.Select(extension => "." + extension));
        var note = "已临时扫描未入索引的后缀：" + extensions;
        if (extra.Note is not null) note += "；" + extra.Note;
        // Reports the main search error first, and a timeout if either part timed out.
        return new SearchResponse(combined, response.Error ?? extra.Error,
            stopwatch.ElapsedMilliseconds, response.TimedOut || extra.TimedOut, note);
    }

    public string EngineStatus
    {
        get
        {
            // Checked in priority order: building, then not loaded, then a ready summary.
            if (_index.IsBuilding)
                return $"正在建立本地索引…已索引 {_index.BuildingCount:N0} 项";
            if (!_index.IsLoaded)
                return "本地索引未就绪：首次使用会自动建立（几分钟），也可点击「建立索引」";
            var scope = _lastRoots.Count == 0 ? "" : "（" + string.Join("、", _lastRoots.Select(Shorten)) + "）";
            var netStatus = IncludeNetworkDrives ? "含网络盘" : "不含网络盘";
            return $"本地索引已就绪：{_index.Count:N0} 项，{IndexExtensions.Count} 种后缀，{netStatus}{scope}，" +
                   $"建立于 {_index.IndexedAt:yyyy-MM-dd HH:mm}";
        }
    }

    /// <summary>
    /// "C:\" trims to "C:" and is shown again as "C:\", while "D:\work\" becomes "D:\work".
    /// </summary>
    private static string Shorten(string root) => root.TrimEnd('\\') is { Length: 2 } d && d[1] == ':' ? d + "\\" : root.TrimEnd('\\');

    /// <summary>
    /// A missing key yields an empty list; the mutators below edit the returned list and write it
    /// back whole.
    /// </summary>
    private List<string> LoadList(string key) => _host?.Settings.Get<List<string>>("search", key, new List<string>()) ?? new();

    private void SaveList(string key, List<string> list) => _host?.Settings.Set("search", key, list);

    public IReadOnlyList<string> History => LoadList("history");

    public IReadOnlyList<string> Favorites => LoadList("favorites");

    public bool IsFavorite(string keyword) => !string.IsNullOrWhiteSpace(keyword)
                                             && LoadList("favorites").Contains(keyword.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps the most recent keyword first, with case-insensitive duplicates removed and at most 20
    /// entries. Adding "Foo" to ["a","foo"] gives ["Foo","a"].
    /// </summary>
    public void AddHistory(string keyword)
    {
        var kw = keyword?.Trim() ?? "";
        if (kw.Length == 0) return;
        var list = LoadList("history");
        list.RemoveAll(x => string.Equals(x, kw, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, kw);
        if (list.Count > 20) list.RemoveRange(20, list.Count - 20);
        SaveList("history", list);
    }

    /// <summary>
    /// Unlike AddHistory, the keyword is not trimmed here, so it must match the stored text apart
    /// from case.
    /// </summary>
    public void RemoveHistory(string keyword)
    {
        var list = LoadList("history");
        list.RemoveAll(x => string.Equals(x, keyword, StringComparison.OrdinalIgnoreCase));
        SaveList("history", list);
    }

    public void ClearHistory() => SaveList("history", new List<string>());

    /// <summary>
    /// Removes every case-insensitive match if any exist; otherwise appends the trimmed keyword.
    /// </summary>
    public void ToggleFavorite(string keyword)
    {
        var kw = keyword?.Trim() ?? "";
        if (kw.Length == 0) return;
        var list = LoadList("favorites");
        if (list.RemoveAll(x => string.Equals(x, kw, StringComparison.OrdinalIgnoreCase)) == 0)
            list.Add(kw);
        SaveList("favorites", list);
    }

    public void RemoveFavorite(string keyword)
    {
        var list = LoadList("favorites");
        list.RemoveAll(x => string.Equals(x, keyword, StringComparison.OrdinalIgnoreCase));
        SaveList("favorites", list);
    }

    public void Dispose()
    {
        // The settings handler is detached and a pending debounced rebuild cancelled, so no
        // rebuild starts on the disposed module.
        if (_host is not null) _host.Settings.Changed -= _settingsChanged;
        _settingsDebounceCts?.Cancel();
        _settingsDebounceCts?.Dispose();
        _settingsDebounceCts = null;
        // A running build is signalled too, and clearing the field makes
        // IsBuildCancellationRequested report false afterwards.
        _buildCts?.Cancel();
        _buildCts?.Dispose();
        _buildCts = null;
    }
}
