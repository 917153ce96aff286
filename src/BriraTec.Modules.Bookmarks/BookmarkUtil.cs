namespace BriraTec.Modules.Bookmarks;

public static class BookmarkUtil
{
    /// <summary>A new unique id for a node.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>The timestamp that CreatedAt, UpdatedAt and DeletedAt hold: Unix milliseconds, UTC.</summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
