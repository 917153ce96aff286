/*
 * Data model for a bookmark store: a document holds a tree of nodes, a trash list and user
 * settings, and three records carry search hits, duplicate groups and link-check results. Nodes
 * nest through Children and also name their parent by ParentId. Each new node gets a fresh id and
 * current timestamps from BookmarkUtil.
 */
namespace BriraTec.Modules.Bookmarks;

public sealed class BookmarkNode
{
    public string Id { get; set; } = BookmarkUtil.NewId();
    public string Type { get; set; } = "bookmark"; // bookmark | folder
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string? ParentId { get; set; }
    public List<BookmarkNode> Children { get; set; } = [];
    public long CreatedAt { get; set; } = BookmarkUtil.Now();
    public long UpdatedAt { get; set; } = BookmarkUtil.Now();
    /// <summary>
    /// Defaults to -1, which lies outside any zero-based position.
    /// </summary>
    public int SortOrder { get; set; } = -1;
    public long? DeletedAt { get; set; }
    public bool NoSync { get; set; }
    /// <summary>
    /// Compares Type to "folder" ignoring case, so IsFolder is false for any other value, including
    /// empty.
    /// </summary>
    public bool IsFolder => string.Equals(Type, "folder", StringComparison.OrdinalIgnoreCase);
}

public sealed class BookmarkSettings
{
    public bool ShowUrl { get; set; } = true;
    public bool ConfirmDelete { get; set; }
    public bool RememberLastFolder { get; set; } = true;
    public bool CheckDuplicateOnSave { get; set; }
    public string LastFolderId { get; set; } = "folder_default";
}

public sealed class BookmarkDocument
{
    public int Version { get; set; } = 1;
    public List<BookmarkNode> Tree { get; set; } = [];
    public List<BookmarkNode> Trash { get; set; } = [];
    public BookmarkSettings Settings { get; set; } = new();
}

public sealed record BookmarkSearchHit(BookmarkNode Node, string Path, int Score);
public sealed record DuplicateGroup(string Key, IReadOnlyList<BookmarkNode> Items);
public sealed record LinkCheckResult(BookmarkNode Node, bool Ok, string Detail);
