/*
 * Cloud sync provider: runs a sync on demand and reports its last result.
 */
namespace BriraTec.Core.Modules;

public interface ICloudSyncService
{
    string Name { get; }
    string LastMessage { get; }
    DateTime? LastSyncAt { get; }
    Task<string> SyncNowAsync();
    event EventHandler StatusChanged;
}
