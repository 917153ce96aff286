namespace BriraTec.Core.Modules;

/// <summary>
/// A home page card that runs Action when clicked; the other members as in HomeCardInfo.
/// </summary>
public sealed record HomeActionInfo(string Icon, string Title, string Description, string Category, int Order,
    string Hotkey, string Color, Func<Task> Action, string Glyph = "");
