/*
 * Serializable container for the spooled message records saved on disk.
 */
namespace Plugin.Automation.SecsGem.Persistence;

public sealed class SecsGemSpoolQueueSnapshot
{
    public List<SecsGemSpooledMessageRecord> Entries { get; set; } = [];
}
