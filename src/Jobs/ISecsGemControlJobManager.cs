namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>
/// ControlJob 관리자 인터페이스.
/// </summary>
public interface ISecsGemControlJobManager
{
    /// <summary>
    /// ControlJob 목록 조회.
    /// </summary>
    /// <returns>ControlJob 목록</returns>
    IReadOnlyList<SecsGemControlJob> GetControlJobs();

    /// <summary>
    /// ControlJob 조회.
    /// </summary>
    /// <param name="controlJobId">ControlJob ID</param>
    /// <returns>ControlJob</returns>
    SecsGemControlJob? FindControlJob(string controlJobId);

    /// <summary>
    /// ControlJob 생성.
    /// </summary>
    /// <param name="controlJob">ControlJob</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>SECS/GEM 작업 결과</returns>
    Task<SecsGemJobResult> CreateControlJobAsync(SecsGemControlJob controlJob, CancellationToken cancellationToken);

    /// <summary>
    /// ControlJob 명령 실행.
    /// </summary>
    /// <param name="controlJobId">ControlJob ID</param>
    /// <param name="trigger">ControlJob Trigger</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>SECS/GEM 작업 결과</returns>
    Task<SecsGemJobResult> ExecuteControlJobCommandAsync(string controlJobId, SecsGemControlJobTrigger trigger, CancellationToken cancellationToken);

    /// <summary>
    /// ControlJob 제거.
    /// </summary>
    /// <param name="controlJobId">ControlJob ID</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>SECS/GEM 작업 결과</returns>
    Task<SecsGemJobResult> RemoveControlJobAsync(string controlJobId, CancellationToken cancellationToken);
}
