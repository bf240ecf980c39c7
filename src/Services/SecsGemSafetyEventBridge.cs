/*
 * Forwards alarm and motion-guard events from the Prism event aggregator to the SECS/GEM host as
 * alarm and event reports. Handlers only look up an enabled business-event mapping and queue a
 * send delegate; one background pump drains the unbounded channel in order, so publishing threads
 * never wait on host I/O. Start builds the token, channel and pump before subscribing; Stop
 * unsubscribes, completes the channel, cancels, and waits up to two seconds for the pump. Send
 * failures are recorded in LastBridgeError and do not stop the pump.
 */
using Prism.Events;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.SecsGem.Gem;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Events;
using BRAVANIA.Safety.Events;
using System.Threading.Channels;

namespace Plugin.Automation.SecsGem.Services;

/// <summary>
/// Prism 设备事件到 SECS/GEM 报告的桥接。
/// </summary>
public sealed class SecsGemSafetyEventBridge : IDisposable
{
    /// <summary>
    /// These names are compared case-insensitively with each mapping's EventType.
    /// </summary>
    private const string AlarmTriggeredEventType = "AlarmTriggered";
    private const string AlarmClearedEventType = "AlarmCleared";
    private const string MotionGuardViolationEventType = "MotionGuardViolation";

    private readonly IEventAggregator? _eventBus;
    private readonly SecsGemSettingsService _settingsService;
    private readonly ISecsGemMessageSender _messageSender;
    /// <summary>
    /// Recreated on every Start and null while stopped, in which case Enqueue drops the item.
    /// </summary>
    private Channel<Func<CancellationToken, Task>>? _sendQueue;
    private Task? _pumpTask;
    private CancellationTokenSource? _cts;
    private bool _started;
    private readonly List<IDisposable> _subscriptions = [];

    /// <summary>
    /// 设备事件桥接初始化。
    /// 注入设置服务、消息发送器与事件总线。
    /// </summary>
    public SecsGemSafetyEventBridge(
        SecsGemSettingsService settingsService,
        ISecsGemMessageSender messageSender,
        IEventAggregator? eventBus = null)
    {
        _settingsService = settingsService;
        _messageSender = messageSender;
        _eventBus = eventBus;
    }

    /// <summary>
    /// Prism 容器构造签名。
    /// </summary>
    public SecsGemSafetyEventBridge(
        IEventAggregator eventBus,
        SecsGemSettingsService settingsService,
        ISecsGemMessageSender messageSender)
        : this(settingsService, messageSender, eventBus)
    {
    }

    public Exception? LastBridgeError { get; private set; }

    public uint? LastSentCeId { get; private set; }

    public uint? LastSentAlarmId { get; private set; }

    public void Start()
    {
        // Without an event bus there is nothing to subscribe to, so the bridge never starts.
        if (_started || _eventBus is null)
            return;

        _cts = new CancellationTokenSource();
        // One reader matches the single pump; writers are open because handlers run on whichever
        // thread publishes the event.
        _sendQueue = Channel.CreateUnbounded<Func<CancellationToken, Task>>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        // The pump starts before the subscriptions so the first queued send is drained at once.
        _pumpTask = Task.Run(() => PumpAsync(_cts.Token));
        _subscriptions.Add(_eventBus.GetEvent<PubSubEvent<AlarmChangedEvent>>()
            .Subscribe(EnqueueAlarmChanged));
        _subscriptions.Add(_eventBus.GetEvent<PubSubEvent<MotionGuardViolationEvent>>()
            .Subscribe(EnqueueMotionGuardViolation));
        _started = true;
    }

    public void Stop()
    {
        // Every step is null-guarded, so Stop is harmless before Start or when called twice.
        foreach (var subscription in _subscriptions)
            subscription.Dispose();
        _subscriptions.Clear();
        _sendQueue?.Writer.TryComplete();
        // Cancelling makes ReadAllAsync throw, so sends still queued are not delivered; an
        // in-flight send sees the same token.
        _cts?.Cancel();
        try
        {
            // Waits at most two seconds; if the pump has not finished, Stop continues and disposes
            // the token anyway.
            _pumpTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }
        _cts?.Dispose();
        _cts = null;
        _pumpTask = null;
        _sendQueue = null;
        _started = false;
    }

    public void Dispose()
    {
        Stop();
    }

    private void EnqueueAlarmChanged(AlarmChangedEvent change)
    {
        // Triggered and Dispositioned both send a set report; Cleared sends a clear report; other
        // kinds are ignored.
        if (change.Kind is AlarmChangeKind.Triggered or AlarmChangeKind.Dispositioned)
        {
            EnqueueAlarmTriggered(change.After);
            return;
        }
        if (change.Kind is AlarmChangeKind.Cleared)
            EnqueueAlarmCleared(change.After);
    }

    private void EnqueueAlarmTriggered(Alarm alarm)
    {
        // The mapping is found by the alarm's string id, and its numeric AlarmId is what goes to
        // the host.
        var mapping = FindMapping(AlarmTriggeredEventType, alarm.AlarmId);
        if (mapping is null)
            return;

        Enqueue(async ct =>
        {
            await _messageSender.SendAlarmReportAsync(
                true,
                mapping.AlarmId,
                alarm.MessageInfo?.DefaultText ?? string.Empty,
                ct: ct).ConfigureAwait(false);
            LastSentAlarmId = mapping.AlarmId;
        });
    }

    private void EnqueueAlarmCleared(Alarm alarm)
    {
        // A clear uses a dedicated AlarmCleared mapping if one exists, otherwise the triggered
        // mapping, so the clear carries the same alarm id as the set.
        var mapping = FindMapping(AlarmClearedEventType, alarm.AlarmId)
                      ?? FindMapping(AlarmTriggeredEventType, alarm.AlarmId);
        if (mapping is null)
            return;

        Enqueue(async ct =>
        {
            await _messageSender.SendAlarmReportAsync(
                false,
                mapping.AlarmId,
                string.Empty,
                ct: ct).ConfigureAwait(false);
            LastSentAlarmId = mapping.AlarmId;
        });
    }

    private void EnqueueMotionGuardViolation(MotionGuardViolationEvent item)
    {
        var mapping = FindMapping(MotionGuardViolationEventType, item.ViolationKind);
        if (mapping is null)
            return;

        Enqueue(async ct =>
        {
            // Only the mapping's CeId varies here; no details of the violation are sent.
            await _messageSender.SendEventReportAsync(
                0,
                mapping.CeId,
                0,
                string.Empty,
                ct: ct).ConfigureAwait(false);
            LastSentCeId = mapping.CeId;
        });
    }

    private void Enqueue(Func<CancellationToken, Task> send)
    {
        _sendQueue?.Writer.TryWrite(send);
    }

    private async Task PumpAsync(CancellationToken ct)
    {
        // Start assigns the channel before starting this task, so the captured reference belongs
        // to this run.
        var queue = _sendQueue;
        if (queue is null)
            return;
        try
        {
            await foreach (var send in queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Each send gets the pump token; a cancelled send ends in SendSafelyAsync and is
                // recorded as LastBridgeError.
                await SendSafelyAsync(() => send(ct)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private SecsGemBusinessEventMapping? FindMapping(string eventType, string eventKey)
    {
        // Mappings are reloaded for every event, and the first enabled match wins.
        return _settingsService.LoadBusinessEventMappings()
            .FirstOrDefault(mapping =>
                mapping.Enabled &&
                string.Equals(mapping.EventType, eventType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(mapping.EventKey, eventKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 安全发送封装。
    /// 吞掉发送异常并记录到 LastBridgeError，防止安全告警路径崩溃、队列停止。
    /// </summary>
    private async Task SendSafelyAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
            // A successful send clears the error, so LastBridgeError reflects only the most recent
            // send.
            LastBridgeError = null;
        }
        catch (Exception ex)
        {
            LastBridgeError = ex;
        }
    }
}
