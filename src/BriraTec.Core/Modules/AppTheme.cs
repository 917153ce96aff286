/*
 * Theme choice: follow the operating system, or force light or dark.
 */
namespace BriraTec.Core.Modules;

public enum AppTheme { System, Light, Dark }
