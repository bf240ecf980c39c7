/*
 * Reads and writes the host dynamic state snapshot as JSON under the state path
 * secs-gem/host-dynamic-state.json. Both dependencies are optional. With either one missing, Load
 * returns an empty snapshot and Save writes nothing. Load also falls back to an empty snapshot
 * when the store returns null.
 */
using BRAVANIA.Core.Abstractions;

namespace Plugin.Automation.SecsGem.Persistence;

public sealed class SecsGemHostDynamicStateStore
{
    private static readonly string[] StateSegments=["secs-gem","host-dynamic-state.json"];
    private readonly IJsonStore? _jsonStore;
    private readonly IStoragePathService? _storagePathService;
    public SecsGemHostDynamicStateStore(IJsonStore? jsonStore=null,IStoragePathService? storagePathService=null) { _jsonStore=jsonStore; _storagePathService=storagePathService; }
    /// <summary>
    /// Null whenever no path service was supplied, which is what turns Load and Save into no-ops.
    /// </summary>
    public string? SnapshotFilePath => _storagePathService?.GetStatePath(StateSegments);
    public SecsGemHostDynamicStateSnapshot Load() { var filePath=SnapshotFilePath; return filePath is null||_jsonStore is null?new():_jsonStore.ReadOrDefault<SecsGemHostDynamicStateSnapshot>(filePath)??new(); }
    public void Save(SecsGemHostDynamicStateSnapshot snapshot) { var filePath=SnapshotFilePath; if(filePath is not null&&_jsonStore is not null) _jsonStore.WriteAtomic(filePath,snapshot); }
}
