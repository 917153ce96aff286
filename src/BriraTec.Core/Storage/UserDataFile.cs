namespace BriraTec.Core.Storage;

/// <summary>
/// Per-user data files such as bookmarks.&lt;name&gt;.json and quick-actions.&lt;name&gt;.json.
/// </summary>
public static class UserDataFile
{
    /// <summary>The user name with the characters a file name can't hold removed.</summary>
    public static string Sanitize(string username)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(username.Where(c => !invalid.Contains(c)).ToArray()).Trim();
    }
}
