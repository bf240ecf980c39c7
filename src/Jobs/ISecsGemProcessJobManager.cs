namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>
/// ProcessJob 관리자 인터페이스.
/// </summary>
public interface ISecsGemProcessJobManager
{
    /// <summary>
    /// ProcessJob 목록 조회.
    /// </summary>
    /// <returns>ProcessJob 목록</returns>
    IReadOnlyList<SecsGemProcessJob> GetProcessJobs();

    /// <summary>
    /// ProcessJob 조회.
    /// </summary>
    /// <param name="processJobId">ProcessJob ID</param>
    /// <returns>ProcessJob</returns>
    SecsGemProcessJob? FindProcessJob(string processJobId);

    /// <summary>
    /// ProcessJob 생성.
    /// </summary>
    /// <param name="processJob">ProcessJob</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>SECS/GEM 작업 결과</returns>
    Task<SecsGemJobResult> CreateProcessJobAsync(SecsGemProcessJob processJob, CancellationToken cancellationToken);

    /// <summary>
    /// ProcessJob 명령 실행.
    /// </summary>
    /// <param name="processJobId">ProcessJob ID</param>
    /// <param name="trigger">ProcessJob Trigger</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>SECS/GEM 작업 결과</returns>
    Task<SecsGemJobResult> ExecuteProcessJobCommandAsync(string processJobId, SecsGemProcessJobTrigger trigger, CancellationToken cancellationToken);

    /// <summary>
    /// ProcessJob 처리 완료 통지.
    /// </summary>
    /// <param name="processJobId">ProcessJob ID</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>SECS/GEM 작업 결과</returns>
    Task<SecsGemJobResult> NotifyProcessingCompletedAsync(string processJobId, CancellationToken cancellationToken);

    /// <summary>
    /// ProcessJob 제거.
    /// </summary>
    /// <param name="processJobId">ProcessJob ID</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>SECS/GEM 작업 결과</returns>
    Task<SecsGemJobResult> RemoveProcessJobAsync(string processJobId, CancellationToken cancellationToken);
}
