/*
 * Projects chamber-level process execution events onto one device-level GEM process state and
 * publishes it as ProcessStateChangedEvent on the Prism event aggregator. Start subscribes to
 * status-changed and completed events, then fills the active-execution table from the chamber
 * source and publishes a starting projection; Stop unsubscribes and clears that table. Each
 * incoming event is first matched against the process service's current execution for its chamber,
 * and events for any other execution are dropped with a warning. Table updates and projection
 * building share one lock, and while more than one execution is active the bridge publishes a
 * single ambiguous projection instead of per-chamber states.
 */
using System.Linq;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Process.Abstractions;
using BRAVANIA.Process.Events;
using BRAVANIA.Process.Models;
using BRAVANIA.SecsGem.Gem;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Events;
using BRAVANIA.SecsGem.Gem.Models;

namespace Plugin.Automation.SecsGem.Services;

public sealed class SecsGemProcessServiceBridge : IDisposable
{
    private readonly IProcessSystem? _processService;
    /// <summary>
    /// Lists the chambers that have active executions during Start; the constructor falls back to
    /// the process service when no separate source is given.
    /// </summary>
    private readonly IProcessSystem? _activeProcessChamberSource;
    private readonly IEventAggregator? _eventBus;
    private readonly ILogService? _logger;
    /// <summary>
    /// One entry per live execution, keyed by chamber and execution id, holding its last status and
    /// recipe name; the entry count decides between a single-chamber projection, an ambiguous one,
    /// or none.
    /// </summary>
    private readonly Dictionary<(string ChamberKey, Guid ExecutionId), ActiveProcess> _activeProcesses = [];
    private readonly object _sync = new();
    private IDisposable? _statusSubscription;
    private IDisposable? _completedSubscription;
    /// <summary>
    /// Set once the multi-active projection has been published, so further events while several
    /// executions stay active publish nothing more; every non-ambiguous projection clears it again.
    /// </summary>
    private bool _ambiguousProjection;
    private bool _started;

    /// <summary>
    /// 制程状态到设备事件桥。
    /// 订阅腔体级制程事件，投影到 ProcessStateChanged。
    /// </summary>
    public SecsGemProcessServiceBridge(
        IProcessSystem? processService = null,
        IEventAggregator? eventBus = null,
        ILogService? logger = null,
        IProcessSystem? activeProcessChamberSource = null)
    {
        _processService = processService;
        _eventBus = eventBus;
        _logger = logger;
        _activeProcessChamberSource = activeProcessChamberSource ?? processService;
    }

    public ProcessStatus? LastProcessStatus { get; private set; }

    public ProcessExecutionResult? LastProcessCompleted { get; private set; }

    public void Start()
    {
        // Without a process service no event could be resolved, so the bridge stays inert; a
        // second Start does nothing.
        if (_started || _processService is null)
            return;

        // With no event bus both subscriptions stay null and the table is still seeded, but
        // PublishProjection returns early, so nothing is ever published.
        _statusSubscription = _eventBus?.GetEvent<PubSubEvent<ProcessStatusChangedEvent>>()
            .Subscribe(OnStatusChanged);
        _completedSubscription = _eventBus?.GetEvent<PubSubEvent<ProcessCompletedEvent>>()
            .Subscribe(OnProcessCompleted);
        // Seeding runs after subscribing; handlers and seeding write the same keys under the same
        // lock, so an execution that changes meanwhile is still recorded.
        InitializeActiveProcesses();
        _started = true;
    }

    public void Stop()
    {
        if (!_started || _processService is null)
            return;

        _statusSubscription?.Dispose();
        _completedSubscription?.Dispose();
        _statusSubscription = null;
        _completedSubscription = null;
        // LastProcessCompleted is kept across Stop; only the live table, the ambiguity flag and
        // the last status are reset.
        lock (_sync)
        {
            _activeProcesses.Clear();
            _ambiguousProjection = false;
            LastProcessStatus = null;
        }
        _started = false;
    }

    public void Dispose()
    {
        Stop();
    }

    private void OnStatusChanged(ProcessStatusChangedEvent statusChanged)
    {
        // Resolution happens outside the lock because it calls into the process service.
        var exactExecution = ResolveExecution(statusChanged.ChamberKey, statusChanged.ExecutionId);
        if (exactExecution is null)
            return;

        var status = statusChanged.Status;
        lock (_sync)
        {
            var processKey = (statusChanged.ChamberKey, statusChanged.ExecutionId);
            // Overwrites the entry for this execution; a terminal status stays in the table until
            // the completed event removes it.
            _activeProcesses[processKey] = new ActiveProcess(status, exactExecution.RecipeName);
            PublishProjection(BuildStatusProjection(processKey));
        }
    }

    private void OnProcessCompleted(ProcessCompletedEvent completed)
    {
        // A result carrying a different execution id than its event is rejected before any lookup.
        if (completed.Result.ExecutionId != completed.ExecutionId)
        {
            _logger?.Warn(
                $"[SecsGem.Process] 忽略执行身份不一致的完成事件: " +
                $"chamber={completed.ChamberKey}, eventExecution={completed.ExecutionId}, " +
                $"resultExecution={completed.Result.ExecutionId}");
            return;
        }

        var exactExecution = ResolveExecution(completed.ChamberKey, completed.ExecutionId);
        if (exactExecution is null)
            return;

        var result = completed.Result;
        lock (_sync)
        {
            LastProcessCompleted = result;
            // Removal happens before building the projection so that it sees how many executions
            // remain.
            _activeProcesses.Remove((completed.ChamberKey, completed.ExecutionId));
            PublishProjection(BuildCompletionProjection(exactExecution, result));
        }
    }

    private void InitializeActiveProcesses()
    {
        if (_activeProcessChamberSource is null || _processService is null)
            return;

        lock (_sync)
        {
            // Chambers whose current execution is null are skipped and get no entry.
            foreach (var chamberKey in _activeProcessChamberSource.GetActiveChamberKeys())
            {
                var execution = _processService.GetExecution(chamberKey);
                if (execution is null)
                    continue;
                _activeProcesses[(chamberKey, execution.ExecutionId)] =
                    new ActiveProcess(execution.Status, execution.RecipeName);
            }
            PublishProjection(BuildCurrentProjection("BRIDGE_START"));
        }
    }

    /// <summary>
    /// Expects processKey to have just been written to the table. Example: one chamber Running
    /// gives Executing, its recipe name, and reason "Running". Terminal statuses return null
    /// because the completed event publishes Complete or Aborted.
    /// </summary>
    private DeviceProjection? BuildStatusProjection((string ChamberKey, Guid ExecutionId) processKey)
    {
        if (_activeProcesses.Count > 1)
        {
            LastProcessStatus = null;
            return BuildAmbiguousProjection();
        }

        _ambiguousProjection = false;
        var current = _activeProcesses[processKey];
        LastProcessStatus = current.Status;
        if (IsTerminal(current.Status))
            return null;
        return new DeviceProjection(
            MapState(current.Status),
            current.ProcessProgramId,
            current.Status.ToString());
    }

    /// <summary>
    /// Called after the completed execution is removed: with one entry left the remaining execution
    /// is re-projected with a MULTI_ACTIVE_RECOVERED reason; with none left the result decides
    /// Complete or Aborted, using the recipe name and error text.
    /// </summary>
    private DeviceProjection? BuildCompletionProjection(
        ProcessExecutionContext completedExecution,
        ProcessExecutionResult result)
    {
        if (_activeProcesses.Count > 1)
        {
            LastProcessStatus = null;
            return BuildAmbiguousProjection();
        }

        if (_activeProcesses.Count == 1)
        {
            var remaining = _activeProcesses.Single();
            _ambiguousProjection = false;
            LastProcessStatus = remaining.Value.Status;
            _logger?.Info(
                $"[SecsGem.Process] 多活动执行已恢复为单活动，重新投影: " +
                $"chamber={remaining.Key.ChamberKey}, execution={remaining.Key.ExecutionId}");
            return new DeviceProjection(
                MapState(remaining.Value.Status),
                remaining.Value.ProcessProgramId,
                $"MULTI_ACTIVE_RECOVERED; chamber={remaining.Key.ChamberKey}; " +
                $"execution={remaining.Key.ExecutionId}; status={remaining.Value.Status}");
        }

        _ambiguousProjection = false;
        // Takes the status from the resolved execution context, not from the result.
        LastProcessStatus = completedExecution.Status;
        return new DeviceProjection(
            result.Success ? GemProcessState.Complete : GemProcessState.Aborted,
            completedExecution.RecipeName,
            result.ErrorMessage ?? string.Empty);
    }

    /// <summary>
    /// With no active executions it returns null, so nothing is published; the reason text is
    /// prefixed to the chamber details.
    /// </summary>
    private DeviceProjection? BuildCurrentProjection(string reason)
    {
        if (_activeProcesses.Count > 1)
        {
            LastProcessStatus = null;
            return BuildAmbiguousProjection();
        }

        _ambiguousProjection = false;
        if (_activeProcesses.Count == 0)
        {
            LastProcessStatus = null;
            return null;
        }

        var current = _activeProcesses.Single();
        LastProcessStatus = current.Value.Status;
        return new DeviceProjection(
            MapState(current.Value.Status),
            current.Value.ProcessProgramId,
            $"{reason}; chamber={current.Key.ChamberKey}; execution={current.Key.ExecutionId}; " +
            $"status={current.Value.Status}");
    }

    /// <summary>
    /// Keys are sorted ordinally so the text does not depend on dictionary order. Example: ("B",
    /// g2) and ("A", g1) give "MULTI_ACTIVE_PROCESS_EXECUTIONS; count=2; executions=A/g1,B/g2",
    /// published as Initializing with an empty program id.
    /// </summary>
    private DeviceProjection? BuildAmbiguousProjection()
    {
        if (_ambiguousProjection)
            return null;

        _ambiguousProjection = true;
        var ordered = _activeProcesses.Keys
            .OrderBy(key => key.ChamberKey, StringComparer.Ordinal)
            .ThenBy(key => key.ExecutionId)
            .Select(key => $"{key.ChamberKey}/{key.ExecutionId}");
        var reason = $"MULTI_ACTIVE_PROCESS_EXECUTIONS; count={_activeProcesses.Count}; " +
                     $"executions={string.Join(",", ordered)}";
        _logger?.Warn($"[SecsGem.Process] {reason}; 设备级 PPID 无法唯一确定，停止单腔状态投影。");
        return new DeviceProjection(GemProcessState.Initializing, string.Empty, reason);
    }

    private void PublishProjection(DeviceProjection? projection)
    {
        // A null projection means nothing new to report.
        if (projection is null || _eventBus is null)
            return;

        _eventBus.GetEvent<PubSubEvent<ProcessStateChangedEvent>>()
            .Publish(new ProcessStateChangedEvent(
                projection.State,
                projection.ProcessProgramId,
                projection.Reason));
    }

    private static bool IsTerminal(ProcessStatus status)
    {
        return status is ProcessStatus.Completed or ProcessStatus.Failed or ProcessStatus.Cancelled;
    }

    private static GemProcessState MapState(ProcessStatus status)
    {
        // Cancelling already maps to Aborted, like Cancelled; statuses not listed fall to Idle.
        return status switch
        {
            ProcessStatus.Preparing => GemProcessState.Setup,
            ProcessStatus.Running or ProcessStatus.Resuming => GemProcessState.Executing,
            ProcessStatus.Paused => GemProcessState.Paused,
            ProcessStatus.Cancelling => GemProcessState.Aborted,
            ProcessStatus.Completed => GemProcessState.Complete,
            ProcessStatus.Failed or ProcessStatus.Cancelled => GemProcessState.Aborted,
            _ => GemProcessState.Idle
        };
    }

    private ProcessExecutionContext? ResolveExecution(
        string chamberKey,
        Guid executionId)
    {
        // Only the chamber's current execution can match, so events from an earlier or replaced
        // execution on the same chamber are logged and return null.
        var execution = _processService?.GetExecution(chamberKey);
        if (execution is not null && execution.ExecutionId == executionId)
            return execution;

        _logger?.Warn(
            $"[SecsGem.Process] 忽略无法解析为精确制程执行的事件: " +
            $"chamber={chamberKey}, execution={executionId}, " +
            $"resolvedExecution={execution?.ExecutionId.ToString() ?? "<none>"}");
        return null;
    }

    /// <summary>
    /// ProcessProgramId is filled from the execution's recipe name.
    /// </summary>
    private sealed record ActiveProcess(
        ProcessStatus Status,
        string ProcessProgramId);

    private sealed record DeviceProjection(
        GemProcessState State,
        string ProcessProgramId,
        string Reason);
}
