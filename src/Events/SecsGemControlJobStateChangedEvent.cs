using Plugin.Automation.SecsGem.Jobs;
using BRAVANIA.Core.Events;

namespace Plugin.Automation.SecsGem.Events;

/// <summary>
/// ControlJob 상태 변경 이벤트.
/// </summary>
public sealed class SecsGemControlJobStateChangedEvent : BRAVANIAEventBase
{
    /// <summary>
    /// SecsGemControlJobStateChangedEvent 클래스 생성자.
    /// </summary>
    /// <param name="controlJobId">ControlJob ID</param>
    /// <param name="previousState">이전 상태</param>
    /// <param name="currentState">현재 상태</param>
    public SecsGemControlJobStateChangedEvent(string controlJobId, SecsGemControlJobState previousState, SecsGemControlJobState currentState)
    {
        // ControlJob ID 저장.
        ControlJobId = controlJobId;

        // 이전 상태 저장.
        PreviousState = previousState;

        // 현재 상태 저장.
        CurrentState = currentState;
    }

    /// <summary>
    /// ControlJob ID.
    /// </summary>
    public string ControlJobId { get; }

    /// <summary>
    /// 이전 상태.
    /// </summary>
    public SecsGemControlJobState PreviousState { get; }

    /// <summary>
    /// 현재 상태.
    /// </summary>
    public SecsGemControlJobState CurrentState { get; }
}
