/*
 * Listens on a Prism event aggregator for process, carrier, material and alarm events and keeps
 * the latest event of each kind. It copies process, carrier and material changes into an optional
 * runtime state object and turns those changes into GEM event reports. Each of these three
 * handlers builds a string key from its event and looks for an enabled business-event mapping that
 * matches the event type and key. When a mapping matches, the handler sends an event report with
 * that mapping's CEID through a lazily created sender. Start must run before anything is
 * forwarded, and Stop or Dispose removes the subscriptions so Start can run again.
 */
using System.Collections.Generic;
using Plugin.Automation.SecsGem.Events;
using Prism.Events;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Events;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Automation.SecsGem.Services;

public sealed class SecsGemEventBridge : IDisposable
{
    /// <summary>
    /// These event-type names are compared, ignoring case, with the EventType of each configured
    /// mapping, so a mapping only matches if its EventType is one of these strings.
    /// </summary>
    private const string ProcessStateChangedEventType = "ProcessStateChanged";
    private const string CarrierStateChangedEventType = "CarrierStateChanged";
    private const string MaterialStateChangedEventType = "MaterialStateChanged";

    private readonly IEventAggregator _eventBus;
    private readonly SecsGemSettingsService _settingsService;
    private readonly Lazy<ISecsGemMessageSender> _messageSender;
    private readonly SecsGemRuntimeState _runtimeState;
    /// <summary>
    /// Holds the tokens returned by Subscribe, and Stop disposes each one to detach from the
    /// aggregator.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = [];
    /// <summary>
    /// Prevents a second Start from adding duplicate subscriptions, which would send each report
    /// twice.
    /// </summary>
    private bool _started;

    public SecsGemEventBridge(
        IEventAggregator eventBus,
        SecsGemSettingsService settingsService,
        Lazy<ISecsGemMessageSender> messageSender,
        SecsGemRuntimeState? runtimeState = null)
    {
        _eventBus = eventBus;
        _settingsService = settingsService;
        _messageSender = messageSender;
        // Despite the null-forgiving operator this can be null, so each use checks it first.
        _runtimeState = runtimeState!;
    }

    public ProcessStateChangedEvent? LastProcessStateChanged { get; private set; }

    public CarrierStateChangedEvent? LastCarrierStateChanged { get; private set; }

    public MaterialStateChangedEvent? LastMaterialStateChanged { get; private set; }

    public SecsGemAlarmStateChangedEvent? LastAlarmStateChanged { get; private set; }

    /// <summary>
    /// Holds the last caught send exception and is reset to null after a successful send.
    /// </summary>
    public Exception? LastBridgeError { get; private set; }

    /// <summary>
    /// Set only after a send finishes without throwing, so a failed send leaves the previous CEID
    /// in place.
    /// </summary>
    public uint? LastSentCeId { get; private set; }

    public uint? LastSentAlarmId { get; private set; }

    public void Start()
    {
        // With no event bus, Start returns without setting _started, so a later call tries again.
        if (_started || _eventBus is null)
        {
            return;
        }

        // Each handler runs fire-and-forget with CancellationToken.None and a name for the
        // operation, so the publisher does not wait for the report to be sent.
        _subscriptions.Add(_eventBus.GetEvent<PubSubEvent<ProcessStateChangedEvent>>()
            .Subscribe(item => AsyncUi.FireAndForget(
                () => HandleProcessStateChangedAsync(item, CancellationToken.None),
                "SecsGem.ProcessStateChanged")));
        _subscriptions.Add(_eventBus.GetEvent<PubSubEvent<CarrierStateChangedEvent>>()
            .Subscribe(item => AsyncUi.FireAndForget(
                () => HandleCarrierStateChangedAsync(item, CancellationToken.None),
                "SecsGem.CarrierStateChanged")));
        _subscriptions.Add(_eventBus.GetEvent<PubSubEvent<MaterialStateChangedEvent>>()
            .Subscribe(item => AsyncUi.FireAndForget(
                () => HandleMaterialStateChangedAsync(item, CancellationToken.None),
                "SecsGem.MaterialStateChanged")));
        // Alarm events are only recorded here and never produce an event report.
        _subscriptions.Add(_eventBus.GetEvent<PubSubEvent<SecsGemAlarmStateChangedEvent>>()
            .Subscribe(item => LastAlarmStateChanged = item));

        _started = true;
    }

    public void Stop()
    {
        // Running Stop when nothing is subscribed is harmless because the list is empty.
        foreach (IDisposable subscription in _subscriptions)
        {
            subscription.Dispose();
        }

        _subscriptions.Clear();
        _started = false;
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task HandleProcessStateChangedAsync(ProcessStateChangedEvent item, CancellationToken cancellationToken)
    {
        LastProcessStateChanged = item;
        ApplyProcessRuntimeState(item);
        // Three states map to fixed keys, for example Executing gives "Started"; any other state
        // uses its enum name, so Idle gives "Idle".
        string eventKey = item.State switch
        {
            GemProcessState.Executing => "Started",
            GemProcessState.Complete => "Completed",
            GemProcessState.Aborted => "Aborted",
            _ => item.State.ToString()
        };
        await SendEventReportIfMappedAsync(ProcessStateChangedEventType, eventKey, cancellationToken)
            .ConfigureAwait(false);
    }

    private void ApplyProcessRuntimeState(ProcessStateChangedEvent item)
    {
        if (_runtimeState is null)
        {
            return;
        }

        // One timestamp is taken and used for whichever Mark call runs below.
        DateTime now = DateTime.Now;
        // A non-blank program id replaces the loaded program, and an Idle event without an id
        // clears it; any other state with a blank id keeps the previous program.
        if (!string.IsNullOrWhiteSpace(item.ProcessProgramId))
        {
            _runtimeState.SetLoadedProcessProgram(item.ProcessProgramId);
        }
        else if (item.State == GemProcessState.Idle)
        {
            _runtimeState.SetLoadedProcessProgram(string.Empty);
        }

        // Executing, Complete and Aborted go through Mark methods that take the time, and Aborted
        // also passes the reason; every other state is set directly.
        switch (item.State)
        {
            case GemProcessState.Executing:
                _runtimeState.MarkProcessStarted(now);
                break;
            case GemProcessState.Complete:
                _runtimeState.MarkProcessCompleted(now);
                break;
            case GemProcessState.Aborted:
                _runtimeState.MarkProcessAborted(item.Reason, now);
                break;
            default:
                _runtimeState.SetProcessState(item.State);
                break;
        }
    }

    private async Task HandleCarrierStateChangedAsync(CarrierStateChangedEvent item, CancellationToken cancellationToken)
    {
        LastCarrierStateChanged = item;
        if (_runtimeState is not null)
        {
            // A cleared event wipes the stored carrier info instead of updating it.
            if (item.IsCleared)
            {
                _runtimeState.ClearCarrierInfo();
            }
            else
            {
                _runtimeState.SetCarrierInfo(
                    item.LoadPortId,
                    item.CarrierId,
                    item.SlotMap,
                    item.ReadSucceeded,
                    DateTime.Now,
                    item.CarrierState,
                    item.LoadPortState,
                    item.CarrierState);
            }
        }

        // The carrier state is the key, and when it is blank the load-port state is used, so a
        // blank carrier state with a load-port state "X" looks up key "X".
        string eventKey = string.IsNullOrWhiteSpace(item.CarrierState) ? item.LoadPortState : item.CarrierState;
        await SendEventReportIfMappedAsync(CarrierStateChangedEventType, eventKey, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task HandleMaterialStateChangedAsync(MaterialStateChangedEvent item, CancellationToken cancellationToken)
    {
        LastMaterialStateChanged = item;
        _runtimeState?.SetMaterialTracking(
            item.MaterialId,
            item.Location,
            item.State,
            item.CarrierId,
            item.SlotMap,
            item.TrackingSource,
            DateTime.Now);
        // The material state string is used directly as the mapping key.
        await SendEventReportIfMappedAsync(MaterialStateChangedEventType, item.State, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task SendEventReportIfMappedAsync(
        string eventType,
        string eventKey,
        CancellationToken cancellationToken)
    {
        // If no enabled mapping matches, nothing is sent and no error is recorded.
        SecsGemBusinessEventMapping? mapping = FindMapping(eventType, eventKey);
        if (mapping is null || _messageSender is null)
        {
            return;
        }

        await SendSafelyAsync(async () =>
        {
            // Only the CEID comes from the mapping and the other arguments are fixed; reading
            // Value creates the sender the first time a mapped event is sent.
            await _messageSender.Value.SendEventReportAsync(
                    0,
                    mapping.CeId,
                    0,
                    string.Empty,
                    false,
                    cancellationToken)
                .ConfigureAwait(false);
            LastSentCeId = mapping.CeId;
        }).ConfigureAwait(false);
    }

    private SecsGemBusinessEventMapping? FindMapping(string eventType, string eventKey)
    {
        if (_settingsService is null)
        {
            return null;
        }

        // Mappings are reloaded from settings on every lookup, and the first enabled match wins,
        // with both type and key compared case-insensitively.
        return _settingsService.LoadBusinessEventMappings().FirstOrDefault(mapping =>
            mapping.Enabled &&
            string.Equals(mapping.EventType, eventType, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(mapping.EventKey, eventKey, StringComparison.OrdinalIgnoreCase));
    }

    private async Task SendSafelyAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
            LastBridgeError = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is TimeoutException)
        {
            LastBridgeError = ex;
        }
    }
}
