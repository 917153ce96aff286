namespace BriraTec.Core.Search;

/// <summary>
/// One hit as the results list shows it; Modified is local time, SizeText and ModifiedText are the
/// display forms (a dash for folders).
/// </summary>
public sealed record SearchResult(string FullPath, string FileName, string Folder, bool IsDirectory, DateTime Modified,
    string SizeText, string ModifiedText);
