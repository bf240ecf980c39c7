/*
 * Loads and saves the spool queue snapshot as JSON at the state path secs-gem/spool-queue.json.
 * Both dependencies are optional. With either one missing, Load returns an empty snapshot and Save
 * silently writes nothing, so spooling stays in memory only. Load also falls back to an empty
 * snapshot when the store returns null.
 */
using BRAVANIA.Core.Abstractions;

namespace Plugin.Automation.SecsGem.Persistence;

public sealed class SecsGemSpoolQueueStore
{
    private static readonly string[] StateSegments = ["secs-gem", "spool-queue.json"];
    private readonly IJsonStore? _jsonStore;
    private readonly IStoragePathService? _storagePathService;

    public SecsGemSpoolQueueStore(
        IJsonStore? jsonStore = null,
        IStoragePathService? storagePathService = null)
    {
        _jsonStore = jsonStore;
        _storagePathService = storagePathService;
    }

    /// <summary>
    /// Resolved on every call; it is null when no path service was supplied.
    /// </summary>
    public string? SnapshotFilePath => _storagePathService?.GetStatePath(StateSegments);

    public SecsGemSpoolQueueSnapshot Load()
    {
        var snapshotFilePath = SnapshotFilePath;
        if (snapshotFilePath is null || _jsonStore is null)
        {
            return new SecsGemSpoolQueueSnapshot();
        }

        return _jsonStore.ReadOrDefault<SecsGemSpoolQueueSnapshot>(snapshotFilePath) ?? new SecsGemSpoolQueueSnapshot();
    }

    public void Save(SecsGemSpoolQueueSnapshot snapshot)
    {
        var snapshotFilePath = SnapshotFilePath;
        if (snapshotFilePath is null || _jsonStore is null)
        {
            return;
        }

        _jsonStore.WriteAtomic(snapshotFilePath, snapshot);
    }
}
