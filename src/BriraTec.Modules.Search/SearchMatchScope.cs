namespace BriraTec.Modules.Search;

/// <summary>
/// Where the keyword is looked for: All matches anywhere in the full path, FileName only in the
/// name.
/// </summary>
public enum SearchMatchScope
{
    All,
    FileName
}
