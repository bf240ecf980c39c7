/*
 * Loads and saves one job snapshot as JSON at the state path built from the segments secs-gem and
 * jobs-state.json. Both storage services are optional. When either one is absent, or the path
 * service yields no path, Load returns an empty snapshot and Save does nothing.
 */
using BRAVANIA.Core.Abstractions;

namespace Plugin.Automation.SecsGem.Jobs;

public sealed class SecsGemJobStateStore
{
    private static readonly string[] StateSegments = ["secs-gem", "jobs-state.json"];

    private readonly IJsonStore? _jsonStore;
    private readonly IStoragePathService? _storagePathService;

    public SecsGemJobStateStore(IJsonStore? jsonStore = null, IStoragePathService? storagePathService = null)
    {
        _jsonStore = jsonStore;
        _storagePathService = storagePathService;
    }

    public string? SnapshotFilePath => _storagePathService?.GetStatePath(StateSegments);

    public SecsGemJobSnapshot Load()
    {
        var path = SnapshotFilePath;
        if (path is null || _jsonStore is null)
        {
            return new SecsGemJobSnapshot();
        }

        // A null result from ReadOrDefault becomes an empty snapshot, so Load never returns null.
        return _jsonStore.ReadOrDefault<SecsGemJobSnapshot>(path) ?? new SecsGemJobSnapshot();
    }

    public void Save(SecsGemJobSnapshot snapshot)
    {
        var path = SnapshotFilePath;
        if (path is null || _jsonStore is null)
        {
            return;
        }

        _jsonStore.WriteAtomic(path, snapshot);
    }
}
