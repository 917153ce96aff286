namespace BriraTec.Core.Modules;

/// <summary>
/// Per-module settings store; JsonSettingsService keeps one JSON file per module.
/// </summary>
public interface ISettingsService
{
    event EventHandler<SettingsChangedEventArgs>? Changed;

    T? Get<T>(string moduleId, string key, T? defaultValue = default);
    void Set<T>(string moduleId, string key, T value);
    bool Contains(string moduleId, string key);
    void Remove(string moduleId, string key);
    void ResetModule(string moduleId);
    void Save();
    string GetSettingsFilePath(string moduleId);
}
