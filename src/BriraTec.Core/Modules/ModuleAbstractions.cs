/*
 * Lets a module class declare its id, name, description, version and order through an attribute.
 * An abstract base answers the IBriraTecModule metadata properties by reading that attribute
 * through reflection and leaves Initialize and CreateMainView to subclasses.
 */
using System.Reflection;

namespace BriraTec.Core.Modules;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BriraTecModuleAttribute : Attribute
{
    public BriraTecModuleAttribute(
        string id,
        string name,
        string description = "",
        string version = "1.0.0",
        int order = 100)
    {
        Id = id;
        Name = name;
        Description = description;
        Version = version;
        Order = order;
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Version { get; }
    /// <summary>
    /// Order also has a setter, so it can be given as a named argument on the attribute.
    /// </summary>
    public int Order { get; set; }
}

public abstract class ModuleBase : IBriraTecModule
{
    private BriraTecModuleAttribute? _cachedAttribute;

    /// <summary>
    /// Looked up once and then cached. A subclass without the attribute throws
    /// InvalidOperationException on the first read of any metadata property.
    /// </summary>
    protected BriraTecModuleAttribute ModuleAttribute =>
        _cachedAttribute ??= GetType().GetCustomAttribute<BriraTecModuleAttribute>()
            ?? throw new InvalidOperationException($"模块 {GetType().FullName} 缺少 [BriraTecModule] 特性");

    public string Id => ModuleAttribute.Id;
    public string Name => ModuleAttribute.Name;
    public string Description => ModuleAttribute.Description;
    public string Version => ModuleAttribute.Version;
    public int Order => ModuleAttribute.Order;

    public abstract void Initialize(IModuleHost host);
    public abstract object? CreateMainView();
}
