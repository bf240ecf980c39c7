namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>两种 E40 job 的恢复快照。</summary>
public sealed class SecsGemJobSnapshot
{
    /// <summary>Process Job 快照。</summary>
    public List<SecsGemProcessJob> ProcessJobs { get; set; } = new();

    /// <summary>Control Job 快照。</summary>
    public List<SecsGemControlJob> ControlJobs { get; set; } = new();
}
