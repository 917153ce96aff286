/*
 * Tests an index entry against optional filters and skips any that are unset; extension and size
 * checks apply only to files, and date checks only to entries with a modified time.
 */
namespace BriraTec.Modules.Search;

public sealed class SearchFilters
{
    public List<string>? Extensions { get; set; }
    public long? MinSize { get; set; }
    public long? MaxSize { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string? Drive { get; set; }
    public SearchMatchScope Scope { get; set; }

    public bool Match(FileIndexEntry entry)
    {
        // The drive letter plus a colon is matched as a case-insensitive path prefix, so "C"
        // matches "c:\data".
        if (Drive != null && !entry.Path.StartsWith(Drive + ":", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!entry.IsDirectory)
        {
            if (Extensions is { Count: > 0 })
            {
                // "Report.PDF" becomes "pdf", and the list lookup is case-sensitive, so filter
                // extensions must be lowercase and have no dot.
                var ext = Path.GetExtension(entry.Path).TrimStart('.').ToLowerInvariant();
                if (!Extensions.Contains(ext)) return false;
            }
            if (MinSize.HasValue && entry.Size < MinSize.Value) return false;
            if (MaxSize.HasValue && entry.Size > MaxSize.Value) return false;
        }

        // A default Modified value counts as unknown and passes both date bounds.
        var modLocal = entry.Modified == default ? (DateTime?)null : entry.Modified.ToLocalTime();
        if (modLocal.HasValue)
        {
            // Both bounds include their whole day in local time.
            if (FromDate.HasValue && modLocal.Value.Date < FromDate.Value.Date) return false;
            if (ToDate.HasValue && modLocal.Value.Date > ToDate.Value.Date) return false;
        }

        return true;
    }
}
