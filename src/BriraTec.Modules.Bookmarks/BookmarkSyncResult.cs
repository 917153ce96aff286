/*
 * Immutable positional record holding a success flag, three integer counts and a text message.
 */
namespace BriraTec.Modules.Bookmarks
{
    public sealed record BookmarkSyncResult (
        bool Ok,
        int Pushed,
        int Applied,
        int Count,
        string Message);
}
