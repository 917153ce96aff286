namespace BriraTec.Core.Modules;

/// <summary>
/// The app's theme; Apply switches the brushes and keeps the choice.
/// </summary>
public interface IThemeService
{
    AppTheme CurrentTheme { get; }
    void Apply(AppTheme theme);
}
