namespace BriraTec.Modules.Search;

/// <summary>
/// Example: 532 gives "532 B", 1536 gives "1.5 KB", 5,242,880 gives "5.0 MB".
/// </summary>
public static class FileSizeFormatter
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    public static string Format(long bytes)
    {
        double size = bytes;
        var unit = 0;
        // The loop stops at TB, so larger sizes stay in TB; negative sizes print as bytes.
        while (size >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return unit == 0 ? $"{bytes} B" : $"{size:0.0} {Units[unit]}";
    }
}
