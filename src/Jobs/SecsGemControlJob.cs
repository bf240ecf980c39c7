namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>
/// SEMI E94 的一个 ControlJob。承载一组 PRJobId（<see cref="ProcessJobIds"/>），
/// 由 trigger 驱动在 <see cref="SecsGemControlJobStateMachine"/> 中流转。
/// </summary>
public sealed class SecsGemControlJob
{
    /// <summary>CtrlJob ID（E94 OBJID）。</summary>
    public string ControlJobId { get; set; } = string.Empty;

    /// <summary>本 CtrlJob 关联的 PRJob ID 列表（E94 ProcessingCtrlSpec）。</summary>
    public List<string> ProcessJobIds { get; set; } = [];

    /// <summary>
    /// PRJobStartMethod（E94 STARTMETHOD：false = User / 外部 Start，true = Immediate）。
    /// </summary>
    public SecsGemControlJobStartMethod StartMethod { get; set; } = SecsGemControlJobStartMethod.User;

    /// <summary>当前状态机节点。</summary>
    public SecsGemControlJobState State { get; set; } = SecsGemControlJobState.Queued;

    /// <summary>创建时间（E94 CreateTime）。</summary>
    public DateTime CreatedTime { get; set; } = DateTime.Now;
}

/// <summary>
/// SEMI E94 ControlJob 状态机纯逻辑（无 IO、UI、设备耦合）。
///
/// <para>转移：Queued → Selected → Executing → Completed；
/// Queued / Selected 可被 Cancel 直接结束，Executing 在全部 PRJob 完成、Stop 或 Abort 时结束。</para>
/// </summary>
public static class SecsGemControlJobStateMachine
{
    /// <summary>允许的状态转移表（current × trigger → next）。</summary>
    private static readonly IReadOnlyDictionary<(SecsGemControlJobState Current, SecsGemControlJobTrigger Trigger), SecsGemControlJobState> Transitions =
        new Dictionary<(SecsGemControlJobState, SecsGemControlJobTrigger), SecsGemControlJobState>
        {
            // Queued
            [(SecsGemControlJobState.Queued, SecsGemControlJobTrigger.Select)] =
                SecsGemControlJobState.Selected,
            [(SecsGemControlJobState.Queued, SecsGemControlJobTrigger.Cancel)] =
                SecsGemControlJobState.Completed,

            // Selected
            [(SecsGemControlJobState.Selected, SecsGemControlJobTrigger.Start)] =
                SecsGemControlJobState.Executing,
            [(SecsGemControlJobState.Selected, SecsGemControlJobTrigger.Cancel)] =
                SecsGemControlJobState.Completed,

            // Executing
            [(SecsGemControlJobState.Executing, SecsGemControlJobTrigger.AllProcessJobsCompleted)] =
                SecsGemControlJobState.Completed,
            [(SecsGemControlJobState.Executing, SecsGemControlJobTrigger.Stop)] =
                SecsGemControlJobState.Completed,
            [(SecsGemControlJobState.Executing, SecsGemControlJobTrigger.Abort)] =
                SecsGemControlJobState.Completed
        };

    /// <summary>按 trigger 驱动状态机；trigger 不适用于当前态时返回 false（状态不变）。</summary>
    public static bool TryTransition(SecsGemControlJobState current, SecsGemControlJobTrigger trigger, out SecsGemControlJobState next)
    {
        // Any pair not in the table, including every trigger from Completed, is rejected, and next
        // is set to current.
        if (Transitions.TryGetValue((current, trigger), out var candidate))
        {
            next = candidate;
            return true;
        }

        next = current;
        return false;
    }

    /// <summary>是否为终态（Completed）。</summary>
    public static bool IsTerminal(SecsGemControlJobState state)
    {
        // Completed is the only state with no outgoing transitions.
        return state == SecsGemControlJobState.Completed;
    }
}
