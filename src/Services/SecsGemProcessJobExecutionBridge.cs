/*
 * Bridges SECS/GEM ProcessJob events to the equipment's Semi entry. A start event is checked and
 * turned into a PjRequest, handed to the single mapper that accepts it, and the mapped job is run
 * on the Semi entry. The job manager then gets ProcessingCompleted, or the job is moved to an
 * abort-completion path or left in recovery-pending. Aborting and Stopping state changes become
 * Semi abort/stop commands. Three case-insensitive dictionaries, shared by the start and control
 * paths, track in-flight runs, jobs awaiting manual recovery (which block completion notices), and
 * aborts the bridge raised itself; Start must be called before any event is handled.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Plugin.Automation.SecsGem.Events;
using Plugin.Automation.SecsGem.Jobs;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Automation.SecsGem.Services;

/// <summary>
/// SEMI ProcessJob 到行业设备 Job 执行入口的同步边界。
/// </summary>
public sealed class SecsGemProcessJobExecutionBridge : IDisposable
{
    private readonly SecsGemJobManager _jobManager;
    private readonly ISemiEntry? _semi;
    private readonly IReadOnlyList<IPjMapper> _mappers;
    private readonly IEventAggregator? _eventBus;
    private readonly ILogService? _logger;
    /// <summary>
    /// One entry per ProcessJobId from the start event until its run finishes; lookups ignore case,
    /// so "PJ1" and "pj1" share a slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, InFlightExecution> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a job id to the latest recovery code; while an entry exists
    /// NotifyProcessingCompletedAsync sends nothing for that job, and only a control result of
    /// Aborted removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _recoveryPending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a set (the byte value is ignored) of jobs whose Abort the bridge itself issued, so
    /// the echoed Aborting state change is not sent back to Semi.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _internalAborts = new(StringComparer.OrdinalIgnoreCase);
    private IDisposable? _startedSubscription;
    private IDisposable? _stateChangedSubscription;
    private bool _started;

    public SecsGemProcessJobExecutionBridge(
        SecsGemJobManager jobManager,
        IEnumerable<IPjMapper> mappers,
        ISemiEntry? semi = null,
        IEventAggregator? eventBus = null,
        ILogService? logger = null)
    {
        _jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
        ArgumentNullException.ThrowIfNull(mappers);
        // Taken as an array once, so every run checks the same fixed list of mappers.
        _mappers = mappers.ToArray();
        _semi = semi;
        _eventBus = eventBus;
        _logger = logger;
    }

    public void Start()
    {
        // When the Semi entry or event bus is missing, the method returns without subscribing and
        // _started stays false.
        if (_started) return;
        if (_semi is null)
        {
            // 通讯协议支持 ProcessJob，但没有行业设备入口时只保持桥接关闭。
            _logger?.Info("未发现 Semi 行业入口，SECS/GEM ProcessJob 执行桥未启用（HSMS/GEM 通讯仍可用）。");
            return;
        }
        if (_eventBus is null)
        {
            _logger?.Warn("事件总线不可用，SECS/GEM ProcessJob 执行桥未启用。");
            return;
        }
        // Start events are handled on the publisher's call, which only queues the run; state
        // changes go through FireAndForget with no cancellation.
        _startedSubscription = _eventBus.GetEvent<PubSubEvent<SecsGemProcessJobStartedEvent>>()
            .Subscribe(OnProcessJobStarted);
        _stateChangedSubscription = _eventBus.GetEvent<PubSubEvent<SecsGemProcessJobStateChangedEvent>>()
            .Subscribe(stateChanged => AsyncUi.FireAndForget(
                () => OnProcessJobStateChangedAsync(stateChanged, CancellationToken.None),
                "SecsGem.ProcessJobStateChanged"));
        _started = true;
    }

    public void Stop()
    {
        if (!_started) return;
        _startedSubscription?.Dispose();
        _stateChangedSubscription?.Dispose();
        _startedSubscription = null;
        _stateChangedSubscription = null;
        _started = false;
    }

    /// <summary>
    /// Returns the pending run's completion task, or an already completed task when the id has no
    /// run in flight, whether unknown or finished.
    /// </summary>
    public Task WaitForExecutionAsync(string processJobId)
        => _inFlight.TryGetValue(processJobId, out var execution)
            ? execution.Completion.Task
            : Task.CompletedTask;

    internal bool IsRecoveryPending(string processJobId) => _recoveryPending.ContainsKey(processJobId);

    public void Dispose() => Stop();

    private void OnProcessJobStarted(SecsGemProcessJobStartedEvent startedEvent)
    {
        var execution = new InFlightExecution(startedEvent);
        // TryAdd makes sure only one run exists per id; a repeated start event for a running job
        // is logged and dropped.
        if (!_inFlight.TryAdd(startedEvent.ProcessJobId, execution))
        {
            _logger?.Warn($"PRJob {startedEvent.ProcessJobId} 已有在途映射，忽略重复开始事件。");
            return;
        }
        // Task.Run moves mapping and Semi execution off the event publisher's thread.
        AsyncUi.FireAndForget(() => Task.Run(() => RunProcessJobAsync(execution)), "SecsGem.RunProcessJob");
    }

    private async Task RunProcessJobAsync(InFlightExecution execution)
    {
        var processJobId = execution.StartedEvent.ProcessJobId;
        try
        {
            if (_semi is null)
            {
                _logger?.Warn($"PRJob {processJobId} 被忽略：当前行业没有 Semi 入口，SECS/GEM 仅提供通讯。");
                await DriveAbortCompletionAsync(processJobId).ConfigureAwait(false);
                return;
            }
            if (!TryCreateRequest(execution.StartedEvent, out var request, out var code, out var reason))
            {
                _logger?.Error($"PRJob {processJobId} 映射请求被拒绝：{code} {reason}");
                await DriveAbortCompletionAsync(processJobId).ConfigureAwait(false);
                return;
            }

            // Take(2) is enough to tell none, exactly one, or more than one matching mapper apart
            // without asking every mapper.
            var matches = _mappers.Where(mapper => mapper.CanMap(request)).Take(2).ToArray();
            if (matches.Length == 0)
            {
                _logger?.Error($"PRJob {processJobId} 被拒绝：PJ_MAPPER_NOT_FOUND，没有机型映射器接受该请求。");
                await DriveAbortCompletionAsync(processJobId).ConfigureAwait(false);
                return;
            }
            if (matches.Length > 1)
            {
                _logger?.Error($"PRJob {processJobId} 被拒绝：PJ_MAPPER_AMBIGUOUS，多个机型映射器同时接受该请求。");
                await DriveAbortCompletionAsync(processJobId).ConfigureAwait(false);
                return;
            }

            var mapped = await matches[0].MapAsync(request).ConfigureAwait(false);
            if (!mapped.Accepted || mapped.Job is null)
            {
                await HandleRejectedStartAsync(processJobId, mapped.ReasonCode ?? "PJ_MAP_REJECTED", mapped.Reason ?? "机型映射器拒绝 ProcessJob 请求。").ConfigureAwait(false);
                return;
            }
            // Ordinal comparison is stricter than the dictionaries: a mapped id of "pj1" for job
            // "PJ1" is rejected.
            if (!StringComparer.Ordinal.Equals(mapped.Job.ProcessJobId, processJobId))
            {
                _logger?.Error($"PRJob {processJobId} 被拒绝：映射结果 ProcessJobId 不一致。");
                await DriveAbortCompletionAsync(processJobId).ConfigureAwait(false);
                return;
            }

            var result = await _semi.RunAsync(mapped.Job).ConfigureAwait(false);
            if (!result.Accepted)
            {
                await HandleRejectedStartAsync(processJobId, result.ReasonCode ?? "SEMI_ENTRY_REJECTED", result.Reason ?? "Semi 行业入口拒绝 ProcessJob。").ConfigureAwait(false);
                return;
            }
            // Complete only leads to a completion notice if no control path has marked recovery in
            // the meantime; any other status keeps the job in recovery.
            if (result.Status == SemiJobStatus.Complete)
            {
                if (!_recoveryPending.ContainsKey(processJobId))
                    await NotifyProcessingCompletedAsync(processJobId).ConfigureAwait(false);
            }
            else
            {
                MarkRecovery(processJobId, "SEMI_JOB_NOT_COMPLETED", $"Semi Job 终态为 {result.Status}，禁止发送 ProcessingCompleted。");
            }
        }
        catch (Exception exception)
        {
            // Any exception from mapping, Semi or notification puts the job into recovery instead
            // of the abort path.
            _logger?.Error($"PRJob {processJobId} 的 Semi 执行桥发生异常，保留恢复待办。", exception);
            MarkRecovery(processJobId, "SEMI_BRIDGE_EXCEPTION", exception.Message);
        }
        finally
        {
            // The entry is removed before the completion is signalled, so a waiter that resumes
            // already sees no run in flight.
            _inFlight.TryRemove(processJobId, out _);
            execution.Completion.TrySetResult();
        }
    }

    /// <summary>
    /// Codes containing RECOVERY_REQUIRED keep the job pending for manual recovery; every other
    /// rejection goes through the abort-completion path.
    /// </summary>
    private async Task HandleRejectedStartAsync(string processJobId, string code, string reason)
    {
        // Semi 在接收前失败时没有任何设备 Job 动作；MarkRecovery 只保留
        // 恢复待办，不触发任何设备命令。
        if (RequiresRecovery(code)) { MarkRecovery(processJobId, code, reason); return; }
        _logger?.Error($"PRJob {processJobId} 被拒绝：{code} {reason}，按 E40 中止路径收尾。");
        await DriveAbortCompletionAsync(processJobId).ConfigureAwait(false);
    }

    private async Task OnProcessJobStateChangedAsync(SecsGemProcessJobStateChangedEvent stateChangedEvent, CancellationToken cancellationToken)
    {
        // 协议回调只翻译控制语义到 Semi；真实停机/中止终态由 Semi
        // 行业入口返回，避免在通讯插件中重复判断设备状态。
        // SecsGem.Abort 自身发起的 ABORTING 是协议管理器的新在途执行，
        // 而不是外部控制；后续同一状态变化仍是外部控制，不能再抑制。
        var abort = stateChangedEvent.CurrentState == SecsGemProcessJobState.Aborting;
        // Only Aborting and Stopping are forwarded; every other state change returns here.
        var stop = stateChangedEvent.CurrentState == SecsGemProcessJobState.Stopping;
        if (!abort && !stop) return;
        if (_semi is null)
        {
            _logger?.Warn($"PRJob {stateChangedEvent.ProcessJobId} 的控制被忽略：当前行业没有 Semi 入口。");
            return;
        }
        // The internal-abort marker is used up by the first Aborting event after a self-issued
        // abort, so only that one event is suppressed.
        if (abort && _internalAborts.TryRemove(stateChangedEvent.ProcessJobId, out _)) return;
        try
        {
            var processJobId = stateChangedEvent.ProcessJobId;
            var action = abort ? "abort" : "stop";
            // The command id contains the action and the correlation id does not, e.g.
            // "secs-pj:PJ1:abort" with correlation "secs-pj:PJ1".
            var result = abort
                ? await _semi.AbortAsync(processJobId, ControlCommandId(processJobId, action), ControlCorrelationId(processJobId), cancellationToken).ConfigureAwait(false)
                : await _semi.StopAsync(processJobId, ControlCommandId(processJobId, action), ControlCorrelationId(processJobId), cancellationToken).ConfigureAwait(false);
            // The recovery check comes before Accepted, so a RECOVERY_REQUIRED code wins even on
            // an accepted result.
            if (RequiresRecovery(result.ReasonCode))
            {
                MarkRecovery(processJobId, result.ReasonCode!, result.Reason ?? "Semi 控制入口要求人工恢复。");
                return;
            }
            if (!result.Accepted)
            {
                _logger?.Error($"PRJob {processJobId} 的 {action.ToUpperInvariant()} 被 Semi 入口拒绝：{result.ReasonCode} {result.Reason}");
                return;
            }
            // A stop command must also end in Aborted before the protocol state may be completed.
            if (result.Status != SemiJobStatus.Aborted)
            {
                MarkRecovery(processJobId, "SEMI_CONTROL_NOT_ABORTED", $"Semi 控制终态为 {result.Status}，禁止完成协议状态。");
                return;
            }
            // A confirmed Aborted result clears earlier recovery marks so the completion notice
            // below is not blocked.
            _recoveryPending.TryRemove(processJobId, out _);
            await NotifyProcessingCompletedAsync(processJobId).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger?.Error($"PRJob {stateChangedEvent.ProcessJobId} 的 Semi 控制调用失败，保留恢复待办。", exception);
            MarkRecovery(stateChangedEvent.ProcessJobId, "SEMI_CONTROL_EXCEPTION", exception.Message);
        }
    }

    /// <summary>
    /// Ends a rejected or failed start: a job still Queued or Stopping is first moved to ABORTING
    /// with an Abort trigger, then ProcessingCompleted is sent; a job the manager no longer knows
    /// is skipped.
    /// </summary>
    private async Task DriveAbortCompletionAsync(string processJobId)
    {
        var processJob = _jobManager.FindProcessJob(processJobId);
        if (processJob is null)
        {
            _logger?.Warn($"PRJob {processJobId} 已不存在，跳过拒绝收尾。");
            return;
        }
        if (processJob.State is SecsGemProcessJobState.Queued or SecsGemProcessJobState.Stopping)
        {
            // The marker is set before the command runs, since the resulting Aborting event may
            // arrive while the command is still in progress.
            _internalAborts.TryAdd(processJobId, 0);
            var abortResult = await _jobManager.ExecuteProcessJobCommandAsync(processJobId, SecsGemProcessJobTrigger.Abort, CancellationToken.None).ConfigureAwait(false);
            if (!abortResult.Accepted)
            {
                // The marker is removed on rejection so it cannot suppress a later external abort.
                _internalAborts.TryRemove(processJobId, out _);
                _logger?.Warn($"PRJob {processJobId} 的拒绝收尾无法进入 ABORTING：{abortResult.ErrorText}");
                return;
            }
        }
        await NotifyProcessingCompletedAsync(processJobId).ConfigureAwait(false);
    }

    private async Task NotifyProcessingCompletedAsync(string processJobId)
    {
        // Jobs awaiting recovery, or already in ProcessComplete, get no further notice, which
        // keeps duplicate completions from being sent.
        if (_recoveryPending.ContainsKey(processJobId) ||
            _jobManager.FindProcessJob(processJobId)?.State == SecsGemProcessJobState.ProcessComplete)
            return;
        var result = await _jobManager.NotifyProcessingCompletedAsync(processJobId, CancellationToken.None).ConfigureAwait(false);
        if (!result.Accepted)
            _logger?.Warn($"PRJob {processJobId} 完成通知被拒绝：{result.ErrorText}");
    }

    private void MarkRecovery(string processJobId, string code, string reason)
    {
        // The indexer overwrites any earlier code, so only the latest recovery reason is kept.
        _recoveryPending[processJobId] = code;
        _logger?.Error($"PRJob {processJobId} 进入恢复待办：{code} {reason}；禁止发送 ProcessingCompleted。");
    }

    private static bool TryCreateRequest(
        SecsGemProcessJobStartedEvent startedEvent,
        out PjRequest? request,
        out string code,
        out string reason)
    {
        request = null;
        code = "PJ_REQUEST_INVALID";
        if (string.IsNullOrWhiteSpace(startedEvent.ProcessJobId) ||
            string.IsNullOrWhiteSpace(startedEvent.RecipeId) ||
            startedEvent.Materials is null ||
            startedEvent.RecipeParameters is null)
        {
            reason = "ProcessJobId、RecipeId、物料或参数集合为空。";
            return false;
        }
        // Null entries are checked here before the name-based checks below read parameter.Name.
        if (startedEvent.RecipeParameters.Any(parameter => parameter is null || string.IsNullOrWhiteSpace(parameter.Name)))
        {
            code = "PJ_PARAMETER_NAME_INVALID";
            reason = "配方覆盖参数名不能为空。";
            return false;
        }
        // Duplicates are counted case-insensitively, like the dictionary built below: "Temp" and
        // "temp" are rejected here, which also keeps ToDictionary from throwing.
        if (startedEvent.RecipeParameters
                .Select(parameter => parameter.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != startedEvent.RecipeParameters.Count)
        {
            code = "PJ_PARAMETER_DUPLICATE";
            reason = "配方覆盖参数名不能重复。";
            return false;
        }
        // Exactly one material with a carrier id and unique positive slots is required; an empty
        // slot list passes these checks.
        if (startedEvent.Materials.Count != 1 ||
            string.IsNullOrWhiteSpace(startedEvent.Materials[0].CarrierId) ||
            startedEvent.Materials[0].SlotNumbers.Any(slot => slot <= 0) ||
            startedEvent.Materials[0].SlotNumbers.Distinct().Count() != startedEvent.Materials[0].SlotNumbers.Count)
        {
            code = "PJ_MATERIAL_INVALID";
            reason = "ProcessJob 必须提供一个明确 Carrier 及不重复的有效 Slot 集合。";
            return false;
        }
        var material = startedEvent.Materials[0];
        var recipeParameters = startedEvent.RecipeParameters.ToDictionary(
            parameter => parameter.Name,
            parameter => parameter.Value,
            StringComparer.OrdinalIgnoreCase);
        request = new PjRequest(
            startedEvent.ProcessJobId,
            material.CarrierId,
            material.SlotNumbers.ToArray(),
            startedEvent.RecipeId,
            recipeParameters);
        // On success the code and reason are empty strings.
        code = string.Empty;
        reason = string.Empty;
        return true;
    }

    private static bool RequiresRecovery(string? reasonCode)
        => reasonCode?.Contains("RECOVERY_REQUIRED", StringComparison.OrdinalIgnoreCase) == true;
    private static string ControlCommandId(string processJobId, string action) => $"secs-pj:{processJobId}:{action}";
    private static string ControlCorrelationId(string processJobId) => $"secs-pj:{processJobId}";

    /// <summary>
    /// Holds a run's start event and the completion source that WaitForExecutionAsync hands out.
    /// </summary>
    private sealed record InFlightExecution(SecsGemProcessJobStartedEvent StartedEvent)
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps waiters' continuations from running inline inside
        /// the run's finally block.
        /// </summary>
        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
