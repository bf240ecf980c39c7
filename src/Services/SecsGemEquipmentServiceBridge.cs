/*
 * Turns equipment state changes into GEM event reports. Start subscribes to the aggregator's
 * EqpStateChangedEvent. On each event the handler reads the state from the device tree, then finds
 * the first enabled mapping whose event type is EquipmentStateChanged and whose key equals the
 * state name, ignoring case. It sends that mapping's CEID without blocking the publisher.
 * LastEquipmentState, LastSentCeId and LastBridgeError expose the most recent outcome.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Prism.Events;
using BRAVANIA.Equipment.Events;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.States;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Automation.SecsGem.Services;

/// <summary>
/// Maps equipment runtime state changes to configured GEM business events without defining Recipe storage.
/// </summary>
public sealed class SecsGemEquipmentServiceBridge : IDisposable
{
    public const string EquipmentStateChangedEventType = "EquipmentStateChanged";

    private readonly IDevicePartTree? _deviceTree;
    private readonly SecsGemSettingsService _settingsService;
    private readonly ISecsGemMessageSender _messageSender;
    private readonly IEventAggregator? _eventBus;
    private IDisposable? _runtimeSubscription;
    private bool _started;

    public SecsGemEquipmentServiceBridge(SecsGemSettingsService settingsService, ISecsGemMessageSender messageSender, IDevicePartTree? deviceTree = null, IEventAggregator? eventBus = null)
    {
        _settingsService = settingsService; _messageSender = messageSender; _deviceTree = deviceTree; _eventBus = eventBus;
    }

    public EquipmentState? LastEquipmentState { get; private set; }
    public uint? LastSentCeId { get; private set; }
    public Exception? LastBridgeError { get; private set; }
    public void Start()
    {
        // Start and Stop do nothing without a device tree, and repeat calls are ignored. With no
        // event bus, Start marks itself started but subscribes to nothing.
        if (_started || _deviceTree is null) return;
        _runtimeSubscription = _eventBus?.GetEvent<PubSubEvent<EqpStateChangedEvent>>()
            .Subscribe(_ => OnRuntimeChanged(this, EventArgs.Empty));
        _started = true;
    }
    public void Stop()
    {
        if (!_started || _deviceTree is null) return;
        _runtimeSubscription?.Dispose();
        _runtimeSubscription = null;
        _started = false;
    }
    public void Dispose() => Stop();

    private void OnRuntimeChanged(object? sender, EventArgs e)
    {
        EquipmentState state;
        try
        {
            // The event payload is ignored and the state comes from the tree. Init is used when
            // the tree yields no state or its current part throws InvalidOperationException.
            state = _deviceTree?.Current.StateMachine.CurrentState ?? EquipmentState.Init;
        }
        catch (InvalidOperationException)
        {
            state = EquipmentState.Init;
        }
        LastEquipmentState = state;
        // Mappings are loaded again on every change, and when several match, only the first is
        // sent.
        var mapping = _settingsService.LoadBusinessEventMappings().FirstOrDefault(item =>
            item.Enabled && string.Equals(item.EventType, EquipmentStateChangedEventType, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.EventKey, state.ToString(), StringComparison.OrdinalIgnoreCase));
        if (mapping is null) return;
        AsyncUi.FireAndForget(() => SendEventReportAsync(mapping), "SecsGem.EventReport");
    }

    private async Task SendEventReportAsync(SecsGemBusinessEventMapping mapping)
    {
        try
        {
            await _messageSender.SendEventReportAsync(0, mapping.CeId).ConfigureAwait(false);
            LastSentCeId = mapping.CeId;
            LastBridgeError = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or TimeoutException)
        {
            // Only these three exception types are recorded here. A success clears the previous
            // error, and any other exception leaves this method.
            LastBridgeError = ex;
        }
    }
}
