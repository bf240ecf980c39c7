using BRAVANIA.Core.Abstractions;

namespace Plugin.Automation.SecsGem.Persistence;

/// <summary>
/// Unlike the host state store, both dependencies are required here.
/// </summary>
public sealed class SecsGemSpoolQueueStore
{
    private static readonly string[] StateSegments=["secs-gem", "spool.json"];
    private readonly IJsonStore _jsonStore;
    private readonly IStoragePathService _storagePathService;

    public SecsGemSpoolQueueStore(IJsonStore jsonStore,IStoragePathService storagePathService)
    {
        _jsonStore=jsonStore;
        _storagePathService=storagePathService;
    }

    public string SnapshotFilePath=>_storagePathService.GetStatePath(StateSegments);
    public SecsGemSpoolQueueSnapshot Load()=>_jsonStore.ReadOrDefault<SecsGemSpoolQueueSnapshot>(SnapshotFilePath)??new();
    public void Save(SecsGemSpoolQueueSnapshot snapshot)=>_jsonStore.WriteAtomic(SnapshotFilePath,snapshot);
}
