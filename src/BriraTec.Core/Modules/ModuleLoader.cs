/*
 * Creates module instances in two ways: from a given list of types, or by scanning a folder's DLLs
 * for attributed module classes. Both paths end in Sort, and only plugin loading catches and logs
 * errors.
 */
using System.Reflection;

namespace BriraTec.Core.Modules;

public sealed class ModuleLoader
{
    private readonly ILogger _logger;

    public ModuleLoader(ILogger logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<IBriraTecModule> LoadBuiltIn(IEnumerable<Type> moduleTypes)
    {
        var modules = new List<IBriraTecModule>();
        foreach (var type in moduleTypes)
        {
            // Interfaces count as abstract too, so only concrete module classes pass. No attribute
            // is required here, and a failure during construction propagates to the caller.
            if (!typeof(IBriraTecModule).IsAssignableFrom(type) || type.IsAbstract)
            {
                continue;
            }

            // Activator.CreateInstance needs a public parameterless constructor.
            modules.Add((IBriraTecModule)Activator.CreateInstance(type)!);
        }

        return Sort(modules);
    }

    public IReadOnlyList<IBriraTecModule> LoadPlugins(string pluginsDirectory)
    {
        var loaded = new List<IBriraTecModule>();
        if (!Directory.Exists(pluginsDirectory))
        {
            return loaded;
        }

        // Only DLLs directly inside the folder are scanned; subfolders are ignored.
        foreach (var file in Directory.GetFiles(pluginsDirectory, "*.dll", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var assembly = Assembly.LoadFrom(file);
                foreach (var type in assembly.GetTypes())
                {
                    if (type.IsAbstract || type.IsInterface || type.GetCustomAttribute<BriraTecModuleAttribute>() is null)
                    {
                        continue;
                    }

                    if (!typeof(IBriraTecModule).IsAssignableFrom(type))
                    {
                        continue;
                    }

                    loaded.Add((IBriraTecModule)Activator.CreateInstance(type)!);
                    _logger.Info($"已加载插件模块: {type.FullName}");
                }
            }
            catch (Exception ex)
            {
                // A failure in one DLL logs a warning and moves on to the next file. Modules
                // already created from that DLL before the failure stay in the list.
                _logger.Warn($"插件加载失败: {file} - {ex.Message}");
            }
        }

        return Sort(loaded);
    }

    /// <summary>
    /// Sorts by Order ascending, then by Name using the current culture. For example, (10, "B"),
    /// (10, "A"), (5, "C") comes out as C, A, B. For a ModuleBase lacking its attribute, reading
    /// Order here throws.
    /// </summary>
    private static List<IBriraTecModule> Sort(IEnumerable<IBriraTecModule> modules) =>
        [.. modules.OrderBy(m => m.Order).ThenBy(m => m.Name, StringComparer.CurrentCulture)];
}
