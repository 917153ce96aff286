/*
 * Stores each module's settings as a JSON object in its own file under a "settings" folder and
 * keeps the parsed objects in an in-memory cache. Reads go through GetModuleObject, which loads a
 * module's file on first use. Set and Remove change the cached object, rewrite that module's file
 * at once, and then raise Changed outside the lock. One lock object guards the cache and file
 * writes; because it is reentrant, GetModuleObject can be called while the lock is already held.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriraTec.Core.Modules;

/// <summary>
/// Event data naming the module and key that Set or Remove touched.
/// </summary>
public sealed class SettingsChangedEventArgs(string moduleId, string key) : EventArgs
{
    public string ModuleId { get; } = moduleId;
    public string Key { get; } = key;
}

/// <summary>
/// 基于 JSON 文件的按模块隔离设置存储（每个模块一个文件）。
/// 支持缓存、线程安全。
/// </summary>
public sealed class JsonSettingsService : ISettingsService
{
    private readonly string _settingsDirectory;
    /// <summary>
    /// Keyed by the raw module id; an entry stays until ResetModule removes it.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _cache = [];
    private readonly object _lock = new();

    public JsonSettingsService(string dataDirectory)
    {
        _settingsDirectory = Path.Combine(dataDirectory, "settings");
        // Creates the folder up front, so later writes need no existence check.
        Directory.CreateDirectory(_settingsDirectory);
    }

    public event EventHandler<SettingsChangedEventArgs>? Changed;

    public T? Get<T>(string moduleId, string key, T? defaultValue = default)
    {
        var root = GetModuleObject(moduleId);
        lock (_lock)
        {
            // A missing key and a stored JSON null both fall through to defaultValue.
            if (root.TryGetPropertyValue(key, out var node) && node is not null)
            {
                try
                {
                    // A value of the wrong shape, such as a string read as int, throws here and
                    // falls back to defaultValue.
                    var value = node.Deserialize<T>();
                    return value ?? defaultValue;
                }
                catch
                {
                    // 类型不匹配时返回默认值
                }
            }
        }
        return defaultValue;
    }

    public void Set<T>(string moduleId, string key, T value)
    {
        lock (_lock)
        {
            // Fetched under the lock, so a concurrent ResetModule cannot drop the cached object
            // between this write and SaveModule.
            var root = GetModuleObject(moduleId);
            root[key] = JsonSerializer.SerializeToNode(value);
            SaveModule(moduleId);
        }
        // Raised after the lock is released, so handlers do not run while holding it. Every Set
        // raises it, even when the value is unchanged.
        Changed?.Invoke(this, new SettingsChangedEventArgs(moduleId, key));
    }

    public bool Contains(string moduleId, string key)
    {
        var root = GetModuleObject(moduleId);
        lock (_lock)
        {
            return root.ContainsKey(key);
        }
    }

    public void Remove(string moduleId, string key)
    {
        lock (_lock)
        {
            var root = GetModuleObject(moduleId);
            root.Remove(key);
            // Removing a key that is not present still rewrites the file and raises Changed.
            SaveModule(moduleId);
        }
        Changed?.Invoke(this, new SettingsChangedEventArgs(moduleId, key));
    }

    public void ResetModule(string moduleId)
    {
        lock (_lock)
        {
            // The file is deleted too, so the next access starts from an empty object. No Changed
            // event is raised.
            _cache.Remove(moduleId);
            var path = GetSettingsFilePath(moduleId);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            // Rewrites every module loaded so far, including ones never modified.
            foreach (var moduleId in _cache.Keys)
            {
                SaveModule(moduleId);
            }
        }
    }

    public string GetSettingsFilePath(string moduleId)
    {
        // Characters invalid in file names become '_', so "a/b" maps to a_b.json.
        var safeId = Sanitize(moduleId);
        return Path.Combine(_settingsDirectory, $"{safeId}.json");
    }

    private JsonObject GetModuleObject(string moduleId)
    {
        lock (_lock)
        {
            if (_cache.TryGetValue(moduleId, out var cached))
            {
                return cached;
            }

            var path = GetSettingsFilePath(moduleId);
            JsonObject? loaded = null;
            if (File.Exists(path))
            {
                try
                {
                    // A parse error, or a root that is not a JSON object, leaves loaded null, so
                    // the module starts empty. The bad file stays on disk until the next save
                    // overwrites it.
                    loaded = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                }
                catch
                {
                    // 损坏时重新开始
                }
            }

            loaded ??= new JsonObject();
            // Caches the empty fallback as well, so the file is read at most once per cache entry.
            _cache[moduleId] = loaded;
            return loaded;
        }
    }

    /// <summary>
    /// Callers must hold _lock and must already have loaded the module into the cache; otherwise
    /// the indexer throws KeyNotFoundException.
    /// </summary>
    private void SaveModule(string moduleId)
    {
        var path = GetSettingsFilePath(moduleId);
        var json = _cache[moduleId].ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    private static string Sanitize(string moduleId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(moduleId.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
