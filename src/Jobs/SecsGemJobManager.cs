/*
 * Tracks E40 process jobs and control jobs in two dictionaries that are restored from the store at
 * construction. Each public command validates its input, then takes one lock. Under that lock it
 * applies transitions through the state machines, cascades between control jobs and process jobs,
 * and saves the snapshot, while collecting notification delegates that run in order only after the
 * lock is released. An Executing control job advances its process jobs one at a time in list
 * order. A process job reaching a terminal state re-drives every Executing control job that lists
 * it, and control-job Stop, Abort and Cancel fan out to its non-terminal process jobs.
 */
using Plugin.Automation.SecsGem.Events;
using Prism.Events;
using BRAVANIA.SecsGem.Gem.Abstractions;

namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>
/// E40 Process Job 与 Control Job 的中央管理器，以 <see cref="SecsGemProcessJobStateMachine"/>
/// 和 <see cref="SecsGemControlJobStateMachine"/> 为唯一状态真相，并负责
/// <see cref="SecsGemProcessJobStateChangedEvent"/> 与
/// <see cref="SecsGemProcessJobStartedEvent"/> 的发布。
/// </summary>
/// <remarks>
/// 每个变更状态或列表的方法都在 <c>_sync</c> 上完成突变并随后持久化快照，再退出 <c>lock</c>，
/// 之后才触发任何事件或 SECS 事件报告，保证订阅者的重入回调看到的是已持久化的状态。
/// </remarks>
public sealed class SecsGemJobManager : ISecsGemProcessJobManager, ISecsGemControlJobManager
{
    /// <summary>
    /// The store is loaded once in the constructor and written synchronously inside the lock by
    /// SaveSnapshotLocked, so the stored snapshot already matches an accepted in-memory change
    /// before any notification for it goes out.
    /// </summary>
    private readonly SecsGemJobStateStore _stateStore;

    private readonly IEventAggregator? _eventBus;

    // 由 host 在启动期提供的事件报告发布器（CEID 5100/5110）。
    // 为 null 时状态推进仍照常发生，只是跳过 host 侧报告发布。
    private readonly ISecsGemEventReportPublisher? _eventReportPublisher;

    /// <summary>
    /// This lock guards both dictionaries, every job state change and every snapshot save. No await
    /// or notification runs while it is held, so subscribers that call back into the manager find
    /// it free and see the saved state.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// IDs compare ordinal-ignore-case, so "PJ1" and "pj1" are the same job. Lookups, duplicate
    /// checks and the Contains in AdvanceOwningControlJobsLocked all follow this rule.
    /// </summary>
    private readonly Dictionary<string, SecsGemProcessJob> _processJobs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SecsGemControlJob> _controlJobs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 创建 job 管理器并恢复快照。
    /// </summary>
    /// <param name="stateStore">持久化存储。</param>
    /// <param name="eventBus">可选事件总线；为 null 时跳过进程内 PubSub 广播。</param>
    /// <param name="eventReportPublisher">可选 host 事件报告发布器；为 null 时跳过 host 侧报告发布。</param>
    public SecsGemJobManager(
        SecsGemJobStateStore stateStore,
        IEventAggregator? eventBus = null,
        ISecsGemEventReportPublisher? eventReportPublisher = null)
    {
        _stateStore = stateStore;
        _eventBus = eventBus;
        _eventReportPublisher = eventReportPublisher;
        // The restore runs before the instance is reachable, so callers never see an empty manager
        // that fills later; an exception from the store's Load escapes the constructor.
        RestoreFromSnapshot();
    }

    /// <summary>读取全部 Process Job 快照。</summary>
    public IReadOnlyList<SecsGemProcessJob> GetProcessJobs()
    {
        // The values are copied into a new array ordered by CreatedTime, but the elements are the
        // tracked instances, so their State can still change after the call returns.
        lock (_sync)
            return _processJobs.Values.OrderBy(job => job.CreatedTime).ToArray();
    }

    /// <summary>返回指定 Process Job 的活对象，不存在返回 null。</summary>
    public SecsGemProcessJob? FindProcessJob(string processJobId)
    {
        lock (_sync)
            return _processJobs.GetValueOrDefault(processJobId);
    }

    /// <summary>
    /// S16F11 PRJobCreate 的执行语义：把 host 写入的字段建成一个 Queued job，
    /// 不启动，也不参与 Control Job。
    /// </summary>
    public async Task<SecsGemJobResult> CreateProcessJobAsync(SecsGemProcessJob processJob, CancellationToken cancellationToken)
    {
        // Both checks run before the lock and reject null, empty or whitespace IDs and recipes
        // with InvalidAttributeValue without touching state.
        if (string.IsNullOrWhiteSpace(processJob.ProcessJobId))
            return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "PRJOBID 不能为空。");
        if (string.IsNullOrWhiteSpace(processJob.RecipeId))
            return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "RCPSPEC（RecipeID）不能为空。");

        var notifications = new List<Func<CancellationToken, Task>>();
        lock (_sync)
        {
            if (_processJobs.ContainsKey(processJob.ProcessJobId))
                return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ObjectIdentifierInUse, "PRJOBID 已存在：" + processJob.ProcessJobId);

            // Any incoming State is overwritten, so a caller cannot register a job that is already
            // past Queued.
            processJob.State = SecsGemProcessJobState.Queued;
            _processJobs[processJob.ProcessJobId] = processJob;
            SaveSnapshotLocked();
        }

        await FlushNotificationsAsync(notifications, cancellationToken).ConfigureAwait(false);
        return SecsGemJobResult.Success;
    }

    /// <summary>
    /// 单个 Process Job 的 Start / Stop / Abort / Cancel / Setup 等指令，
    /// 再顺带推进所属 Control Job。
    /// </summary>
    public async Task<SecsGemJobResult> ExecuteProcessJobCommandAsync(string processJobId, SecsGemProcessJobTrigger trigger, CancellationToken cancellationToken)
    {
        var notifications = new List<Func<CancellationToken, Task>>();
        SecsGemJobResult result;
        lock (_sync)
        {
            if (!_processJobs.TryGetValue(processJobId, out var processJob))
                return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.UnknownObjectInstance, "未知 PRJOBID：" + processJobId);

            // A rejected trigger leaves the job unchanged and adds no notifications, so nothing is
            // saved or published. Only accepted transitions reach the control-job cascade.
            result = ApplyProcessJobTriggerLocked(processJob, trigger, notifications);
            if (result.Accepted)
            {
                // This only has an effect when the trigger left the job terminal. Then every
                // Executing control job listing it may set up its next queued process job or
                // complete, all within the same lock and snapshot.
                AdvanceOwningControlJobsLocked(processJob, notifications);
                SaveSnapshotLocked();
            }
        }

        await FlushNotificationsAsync(notifications, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// 处理完成后，把 Process Job 从 Processing / Stopping / Aborting 推到
    /// <see cref="SecsGemProcessJobState.ProcessComplete"/>，顺带驱动所属 Control Job。
    /// </summary>
    public async Task<SecsGemJobResult> NotifyProcessingCompletedAsync(string processJobId, CancellationToken cancellationToken)
    {
        var notifications = new List<Func<CancellationToken, Task>>();
        SecsGemJobResult result;
        lock (_sync)
        {
            if (!_processJobs.TryGetValue(processJobId, out var processJob))
                return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.UnknownObjectInstance, "未知 PRJOBID：" + processJobId);

            // The completion trigger is chosen from the current state, e.g. Stopping becomes
            // StopCompleted. Any other state tries ProcessingCompleted, and the state machine
            // decides whether that is accepted or returned as ParametersImproperlySpecified.
            var trigger = processJob.State switch
            {
                SecsGemProcessJobState.Processing => SecsGemProcessJobTrigger.ProcessingCompleted,
                SecsGemProcessJobState.Stopping => SecsGemProcessJobTrigger.StopCompleted,
                SecsGemProcessJobState.Aborting => SecsGemProcessJobTrigger.AbortCompleted,
                _ => SecsGemProcessJobTrigger.ProcessingCompleted,
            };

            result = ApplyProcessJobTriggerLocked(processJob, trigger, notifications);
            if (result.Accepted)
            {
                AdvanceOwningControlJobsLocked(processJob, notifications);
                SaveSnapshotLocked();
            }
        }

        await FlushNotificationsAsync(notifications, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// PRJob 移除。非终态 job 返回 HCACK 12 拒绝；终态 job 只移除跟踪记录。
    /// </summary>
    public Task<SecsGemJobResult> RemoveProcessJobAsync(string processJobId, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (!_processJobs.TryGetValue(processJobId, out var processJob))
                return Task.FromResult(SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.UnknownObjectInstance, "未知 PRJOBID：" + processJobId));
            // Only terminal jobs can be removed. Control jobs that still list the ID are not
            // updated, and DriveExecutingControlJobLocked then treats the missing ID like a
            // finished job.
            if (!SecsGemProcessJobStateMachine.IsTerminal(processJob.State))
                return Task.FromResult(SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ParametersImproperlySpecified, $"PRJob {processJobId} 尚未到达 PROCESS_COMPLETE，不能移除。"));

            // Removal publishes no state event or event report; only the snapshot is rewritten.
            _processJobs.Remove(processJobId);
            SaveSnapshotLocked();
        }

        return Task.FromResult(SecsGemJobResult.Success);
    }

    /// <summary>读取全部 Control Job 快照。</summary>
    public IReadOnlyList<SecsGemControlJob> GetControlJobs()
    {
        lock (_sync)
            return _controlJobs.Values.OrderBy(job => job.CreatedTime).ToArray();
    }

    /// <summary>返回指定 Control Job 的活对象，不存在返回 null。</summary>
    public SecsGemControlJob? FindControlJob(string controlJobId)
    {
        lock (_sync)
            return _controlJobs.GetValueOrDefault(controlJobId);
    }

    /// <summary>
    /// S14F9 CreateObject。引用的 PRJob 必须已存在；StartMethod=Auto 时一次请求内完成
    /// Select + Start，否则停在 Queued 等待后续 Control Job 指令。
    /// </summary>
    public async Task<SecsGemJobResult> CreateControlJobAsync(SecsGemControlJob controlJob, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(controlJob.ControlJobId))
            return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "CTRLJOBID 不能为空。");
        if (controlJob.ProcessJobIds.Count == 0)
            return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "ProcessingCtrlSpec 至少要引用一个 PRJob。");

        var notifications = new List<Func<CancellationToken, Task>>();
        lock (_sync)
        {
            if (_controlJobs.ContainsKey(controlJob.ControlJobId))
                return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ObjectIdentifierInUse, "CTRLJOBID 已存在：" + controlJob.ControlJobId);

            // Every referenced ID must be tracked, and the first unknown one in list order is
            // reported. Referenced jobs are not checked for their state or for membership in other
            // control jobs.
            var missing = controlJob.ProcessJobIds.FirstOrDefault(id => !_processJobs.ContainsKey(id));
            if (missing is not null)
                return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.UnknownObjectInstance, "引用了未知 PRJOBID：" + missing);

            // The job is stored before the Auto branch, so it is saved and Success is returned
            // even if Select or Start is refused; DriveExecutingControlJobLocked does nothing
            // unless Start left it Executing.
            controlJob.State = SecsGemControlJobState.Queued;
            _controlJobs[controlJob.ControlJobId] = controlJob;

            // StartMethod=Auto 时，一次 create 请求内完成 Select + Start + 推进 PRJobs。
            if (controlJob.StartMethod == SecsGemControlJobStartMethod.Auto)
            {
                ApplyControlJobTriggerLocked(controlJob, SecsGemControlJobTrigger.Select, notifications);
                ApplyControlJobTriggerLocked(controlJob, SecsGemControlJobTrigger.Start, notifications);
                // With two queued process jobs, only the first in list order is set up (and
                // started if AutoStart). The second waits until the first turns terminal.
                DriveExecutingControlJobLocked(controlJob, notifications);
            }

            SaveSnapshotLocked();
        }

        await FlushNotificationsAsync(notifications, cancellationToken).ConfigureAwait(false);
        return SecsGemJobResult.Success;
    }

    /// <summary>
    /// Control Job 指令路由。Queued 状态收到 Start 时先以
    /// <see cref="SecsGemControlJobTrigger.Select"/> 推进，再叠加真实 Start、执行推进与向 PRJob 的级联。
    /// </summary>
    public async Task<SecsGemJobResult> ExecuteControlJobCommandAsync(string controlJobId, SecsGemControlJobTrigger trigger, CancellationToken cancellationToken)
    {
        var notifications = new List<Func<CancellationToken, Task>>();
        SecsGemJobResult result;
        lock (_sync)
        {
            if (!_controlJobs.TryGetValue(controlJobId, out var controlJob))
                return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.UnknownObjectInstance, "未知 CTRLJOBID：" + controlJobId);

            // All cascades happen inside this call under the lock, so the single save below covers
            // the control job and every process job it changed.
            result = ExecuteControlJobCommandLocked(controlJob, trigger, notifications);
            if (result.Accepted)
                SaveSnapshotLocked();
        }

        await FlushNotificationsAsync(notifications, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>索引级 Control Job 移除语义。不级联清理引用的 PRJob。</summary>
    public Task<SecsGemJobResult> RemoveControlJobAsync(string controlJobId, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (!_controlJobs.TryGetValue(controlJobId, out var controlJob))
                return Task.FromResult(SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.UnknownObjectInstance, "未知 CTRLJOBID：" + controlJobId));
            // Only terminal control jobs are removed; their process jobs stay tracked and are
            // removed separately.
            if (!SecsGemControlJobStateMachine.IsTerminal(controlJob.State))
                return Task.FromResult(SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ParametersImproperlySpecified, $"CtrlJob {controlJobId} 尚未 COMPLETED，不能移除。"));

            _controlJobs.Remove(controlJobId);
            SaveSnapshotLocked();
        }

        return Task.FromResult(SecsGemJobResult.Success);
    }

    /// <summary>
    /// Routes one control-job trigger: Start from Queued is preceded by Select. Once accepted,
    /// Start drives execution while Stop, Abort and Cancel fan out to process jobs; other triggers
    /// change only the control job's own state.
    /// </summary>
    private SecsGemJobResult ExecuteControlJobCommandLocked(
        SecsGemControlJob controlJob,
        SecsGemControlJobTrigger trigger,
        List<Func<CancellationToken, Task>> notifications)
    {
        // Queued 态直接收到 Start 时，先补一次等价的 Select，再叠加真实 Start。
        if (trigger == SecsGemControlJobTrigger.Start && controlJob.State == SecsGemControlJobState.Queued)
        {
            // If Select is refused, the real Start is never tried and that refusal is returned.
            var selectResult = ApplyControlJobTriggerLocked(controlJob, SecsGemControlJobTrigger.Select, notifications);
            if (!selectResult.Accepted)
                return selectResult;
        }

        var result = ApplyControlJobTriggerLocked(controlJob, trigger, notifications);
        if (!result.Accepted)
            return result;

        switch (trigger)
        {
            case SecsGemControlJobTrigger.Start:
                // Example: a Queued control job with [PJ1, PJ2] becomes Selected, then Executing
                // if the state machine allows it, and PJ1 is set up.
                DriveExecutingControlJobLocked(controlJob, notifications);
                break;
            case SecsGemControlJobTrigger.Stop:
                PropagateToProcessJobsLocked(controlJob, SecsGemProcessJobTrigger.Stop, notifications);
                break;
            case SecsGemControlJobTrigger.Abort:
                PropagateToProcessJobsLocked(controlJob, SecsGemProcessJobTrigger.Abort, notifications);
                break;
            case SecsGemControlJobTrigger.Cancel:
                PropagateToProcessJobsLocked(controlJob, SecsGemProcessJobTrigger.Cancel, notifications);
                break;
        }

        return result;
    }

    /// <summary>
    /// Applies one trigger through SecsGemProcessJobStateMachine. When accepted, it appends
    /// deferred notifications in this order: the PubSub state change, the started event if the new
    /// state is Processing, then the CEID report.
    /// </summary>
    private SecsGemJobResult ApplyProcessJobTriggerLocked(
        SecsGemProcessJob processJob,
        SecsGemProcessJobTrigger trigger,
        List<Func<CancellationToken, Task>> notifications)
    {
        if (!SecsGemProcessJobStateMachine.TryTransition(processJob.State, trigger, out var next))
            return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ParametersImproperlySpecified, $"PRJob {processJob.ProcessJobId} 状态 {processJob.State} 不接受 {trigger}。");

        var previous = processJob.State;
        processJob.State = next;
        var stateChangedEvent = new SecsGemProcessJobStateChangedEvent(processJob.ProcessJobId, previous, next);
        // The event object is built now, so two transitions in one call, such as Setup then Start,
        // queue two events, each with its own previous and next state.
        notifications.Add(_ => { _eventBus?.GetEvent<PubSubEvent<SecsGemProcessJobStateChangedEvent>>().Publish(stateChangedEvent); return Task.CompletedTask; });

        // started 事件只在进入 Processing 时发布。
        if (next == SecsGemProcessJobState.Processing)
        {
            var startedEvent = new SecsGemProcessJobStartedEvent(
                processJob.ProcessJobId,
                processJob.RecipeId,
                processJob.RecipeParameters.ToArray(),
                processJob.Materials.ToArray());
            notifications.Add(_ => { _eventBus?.GetEvent<PubSubEvent<SecsGemProcessJobStartedEvent>>().Publish(startedEvent); return Task.CompletedTask; });
        }

        // PRJobStateChange（CEID 5100）事件报告，延后到退出锁之后发送。
        if (_eventReportPublisher is not null)
        {
            var publisher = _eventReportPublisher;
            notifications.Add(ct => publisher.PublishAsync(SecsGemJobStandard.CollectionEvent.ProcessJobStateChangedEventId, ct));
        }

        return SecsGemJobResult.Success;
    }

    /// <summary>
    /// Mirrors ApplyProcessJobTriggerLocked for control jobs but has no started event; a refused
    /// trigger changes nothing and adds no notifications.
    /// </summary>
    private SecsGemJobResult ApplyControlJobTriggerLocked(
        SecsGemControlJob controlJob,
        SecsGemControlJobTrigger trigger,
        List<Func<CancellationToken, Task>> notifications)
    {
        if (!SecsGemControlJobStateMachine.TryTransition(controlJob.State, trigger, out var next))
            return SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ParametersImproperlySpecified, $"CtrlJob {controlJob.ControlJobId} 状态 {controlJob.State} 不接受 {trigger}。");

        var previous = controlJob.State;
        controlJob.State = next;
        var stateChangedEvent = new SecsGemControlJobStateChangedEvent(controlJob.ControlJobId, previous, next);
        notifications.Add(_ => { _eventBus?.GetEvent<PubSubEvent<SecsGemControlJobStateChangedEvent>>().Publish(stateChangedEvent); return Task.CompletedTask; });
        // CJobStateChange（CEID 5110）事件报告，与 PRJobStateChange（CEID 5100）同样延后发送。
        if (_eventReportPublisher is not null)
        {
            var publisher = _eventReportPublisher;
            notifications.Add(ct => publisher.PublishAsync(SecsGemJobStandard.CollectionEvent.ControlJobStateChangedEventId, ct));
        }
        return SecsGemJobResult.Success;
    }

    /// <summary>
    /// 把 Control Job 推进到下一个仍可前进的 PRJob 上：
    /// <list type="bullet">
    /// <item>AutoStart → Setup 再 Start，让 PRJob 直接进入 Processing；</item>
    /// <item>非 AutoStart → Setup 后推进到 SetupCompleted，等外部启动指令；</item>
    /// <item>所有 PRJob 都终态 → <see cref="SecsGemControlJobTrigger.AllProcessJobsCompleted"/>。</item>
    /// </list>
    /// </summary>
    private void DriveExecutingControlJobLocked(
        SecsGemControlJob controlJob,
        List<Func<CancellationToken, Task>> notifications)
    {
        // Only Executing control jobs advance. This is also why the Auto branch in
        // CreateControlJobAsync does nothing if Start was refused.
        if (controlJob.State != SecsGemControlJobState.Executing)
            return;

        // Missing IDs map to null and are skipped like terminal jobs, so the first non-terminal
        // tracked job in list order is the one to advance.
        var pending = controlJob.ProcessJobIds
            .Select(id => _processJobs.GetValueOrDefault(id))
            .FirstOrDefault(job => job is not null && !SecsGemProcessJobStateMachine.IsTerminal(job.State));
        if (pending is null)
        {
            // Example: a list [PJ1, PJ2] with PJ1 at ProcessComplete and PJ2 removed leaves no
            // pending job, so the control job receives AllProcessJobsCompleted.
            ApplyControlJobTriggerLocked(controlJob, SecsGemControlJobTrigger.AllProcessJobsCompleted, notifications);
            return;
        }

        // A pending job already past Queued blocks the rest of the list, so at most one process
        // job is moved forward per call.
        if (pending.State != SecsGemProcessJobState.Queued)
            return;

        ApplyProcessJobTriggerLocked(pending, SecsGemProcessJobTrigger.Setup, notifications);
        if (pending.AutoStart)
            ApplyProcessJobTriggerLocked(pending, SecsGemProcessJobTrigger.Start, notifications);
        else
            ApplyProcessJobTriggerLocked(pending, SecsGemProcessJobTrigger.SetupCompleted, notifications);
    }

    /// <summary>
    /// Process Job 进入终态时重新驱动所属的 Executing Control Job，把同一 CTRLJOBID 的下一个
    /// PRJob 推进到 Setup / Processing，不依赖 host 再发指令。
    /// </summary>
    private void AdvanceOwningControlJobsLocked(
        SecsGemProcessJob processJob,
        List<Func<CancellationToken, Task>> notifications)
    {
        // Non-terminal transitions such as Start or Stop re-drive nothing; only reaching a
        // terminal state lets the next process job begin.
        if (!SecsGemProcessJobStateMachine.IsTerminal(processJob.State))
            return;

        // One process job can be listed by several Executing control jobs, and each of them is
        // driven; the comparer matches the dictionaries' case-insensitive keys.
        foreach (var controlJob in _controlJobs.Values.Where(job =>
                     job.State == SecsGemControlJobState.Executing
                     && job.ProcessJobIds.Contains(processJob.ProcessJobId, StringComparer.OrdinalIgnoreCase)))
            DriveExecutingControlJobLocked(controlJob, notifications);
    }

    private void PropagateToProcessJobsLocked(
        SecsGemControlJob controlJob,
        SecsGemProcessJobTrigger trigger,
        List<Func<CancellationToken, Task>> notifications)
    {
        // Stop/Abort/Cancel 级联到 PRJob；Queued 的 PRJob 改用 Cancel，没有该转移的直接跳过。
        foreach (var processJob in controlJob.ProcessJobIds
                     .Select(id => _processJobs.GetValueOrDefault(id))
                     .Where(job => job is not null && !SecsGemProcessJobStateMachine.IsTerminal(job.State)))
        {
            // Example: Stop on [Processing, Queued, ProcessComplete] sends Stop to the first,
            // Cancel to the second, and the terminal third was already filtered out.
            var effectiveTrigger = processJob!.State == SecsGemProcessJobState.Queued
                ? SecsGemProcessJobTrigger.Cancel
                : trigger;
            // The pre-check skips jobs that have no such transition instead of failing, so the
            // command's result reflects only the control job's own transition.
            if (SecsGemProcessJobStateMachine.TryTransition(processJob.State, effectiveTrigger, out _))
                ApplyProcessJobTriggerLocked(processJob, effectiveTrigger, notifications);
        }
    }

    /// <summary>
    /// Entries with blank IDs are dropped; if two stored IDs differ only by case, the later one in
    /// the snapshot wins.
    /// </summary>
    private void RestoreFromSnapshot()
    {
        var snapshot = _stateStore.Load();
        lock (_sync)
        {
            foreach (var job in snapshot.ProcessJobs.Where(job => !string.IsNullOrWhiteSpace(job.ProcessJobId)))
                _processJobs[job.ProcessJobId] = job;
            foreach (var job in snapshot.ControlJobs.Where(job => !string.IsNullOrWhiteSpace(job.ControlJobId)))
                _controlJobs[job.ControlJobId] = job;
        }
    }

    private void SaveSnapshotLocked()
    {
        // The whole job set is written each time, ordered by CreatedTime. The write runs
        // synchronously inside the lock, so two saves from this manager never interleave.
        _stateStore.Save(new SecsGemJobSnapshot
        {
            ProcessJobs = _processJobs.Values.OrderBy(job => job.CreatedTime).ToList(),
            ControlJobs = _controlJobs.Values.OrderBy(job => job.CreatedTime).ToList(),
        });
    }

    private static async Task FlushNotificationsAsync(
        IReadOnlyList<Func<CancellationToken, Task>> notifications,
        CancellationToken cancellationToken)
    {
        // Delegates run one after another in the order queued. If one throws, the rest do not run
        // and the exception reaches the caller after the state is already saved; the token is used
        // only by the report publisher calls.
        foreach (var notification in notifications)
            await notification(cancellationToken).ConfigureAwait(false);
    }
}
