/*
 * Holds one indexed path with its size and modified time, and derives display text that shows a
 * dash for directories.
 */
namespace BriraTec.Modules.Search;

public sealed record FileIndexEntry(string Path, long Size, DateTime Modified, bool IsDirectory)
{
    public string FileName => System.IO.Path.GetFileName(Path);
    public string SizeDisplay => IsDirectory ? "—" : FileSizeFormatter.Format(Size);
    public string ModifiedDisplay => IsDirectory ? "—" : Modified.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}
