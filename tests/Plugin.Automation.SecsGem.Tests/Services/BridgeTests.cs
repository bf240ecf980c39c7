/*
 * Tests, one by one, the bridges that turn bus events into SECS/GEM reports or republished states.
 * Each test builds a bridge over a fresh event aggregator and a Sender double that records each
 * report as a short string: E followed by the CEID, S or C followed by the ALID and the text.
 * Mappings are written into a SettingsFolder and read through the settings service. The process
 * bridge tests instead subscribe to the ProcessStateChangedEvent the bridge publishes and record
 * state and program.
 */
using System.Collections.Concurrent;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Events;
using BRAVANIA.Process.Events;
using BRAVANIA.Process.Models;
using BRAVANIA.Safety.Events;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Events;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Secs2;
using Plugin.Automation.SecsGem.Services;
using Prism.Events;
using static Plugin.Automation.SecsGem.Tests.PluginHarness;

namespace Plugin.Automation.SecsGem.Tests.Services;

public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// Set by Settings and deleted in Dispose; each test calls Settings at most once, so no folder
    /// is left behind.
    /// </summary>
    private SettingsFolder? _folder;
    private readonly EventAggregator _bus = new();
    private readonly Sender _sender = new();

    public void Dispose() => _folder?.Dispose();

    [Fact]
    public async Task EventBridge_ReportsOnlyEnabledMappingsIgnoringCase()
    {
        // Matching ignores case in both type and key, and disabled entries are skipped. So 101 is
        // sent instead of 100, Lost (300) sends nothing, and Paused has no entry.
        var settings = Settings(
            M("ProcessStateChanged", "Started", ceid: 100, enabled: false),
            M("processstatechanged", "STARTED", ceid: 101),
            M("PROCESSSTATECHANGED", "idle", ceid: 102),
            M("CarrierStateChanged", "readytounload", ceid: 201),
            M("MaterialStateChanged", "Lost", ceid: 300, enabled: false),
            M("materialstatechanged", "processed", ceid: 301));
        using var bridge = new SecsGemEventBridge(_bus, settings, new Lazy<ISecsGemMessageSender>(() => _sender), new SecsGemRuntimeState());
        bridge.Start();

        Publish(new ProcessStateChangedEvent(GemProcessState.Executing, "RCP1", ""));
        Publish(new ProcessStateChangedEvent(GemProcessState.Paused, "", ""));
        Publish(new ProcessStateChangedEvent(GemProcessState.Idle, "", ""));
        // Blank carrier state: the load-port state is the key.
        Publish(new CarrierStateChangedEvent("LP1", "C1", "", true, "", "ReadyToUnload"));
        Publish(new MaterialStateChangedEvent("W1", "PM1", "Lost", "C1", "", "test"));
        Publish(new MaterialStateChangedEvent("W1", "PM1", "Processed", "C1", "", "test"));

        // The four expected reports come in the same order the events were published.
        Assert.Equal(["E101", "E102", "E201", "E301"], await WaitCalls(4));
    }

    [Fact]
    public async Task EventBridge_UpdatesRuntimeState_IdleWithoutProgramClearsIt()
    {
        var state = new SecsGemRuntimeState();
        // There are no mappings here, so the runtime state must be updated even when no report
        // goes out.
        using var bridge = new SecsGemEventBridge(_bus, Settings(), new Lazy<ISecsGemMessageSender>(() => _sender), state);
        bridge.Start();

        Publish(new ProcessStateChangedEvent(GemProcessState.Executing, "RCP1", ""));
        await UntilAsync(() => state.ProcessState == GemProcessState.Executing);
        Assert.Equal("RCP1", state.LoadedProcessProgramId);

        Publish(new ProcessStateChangedEvent(GemProcessState.Paused, "", ""));
        await UntilAsync(() => state.ProcessState == GemProcessState.Paused);
        // A state with a blank program keeps the loaded program through Paused and Aborted; only
        // Idle clears it.
        Assert.Equal("RCP1", state.LoadedProcessProgramId);

        Publish(new ProcessStateChangedEvent(GemProcessState.Aborted, "", "door open"));
        await UntilAsync(() => state.ProcessState == GemProcessState.Aborted);
        Assert.Equal(("RCP1", "door open"), (state.LoadedProcessProgramId, state.LastAbortReason));

        Publish(new ProcessStateChangedEvent(GemProcessState.Idle, "", ""));
        await UntilAsync(() => state.ProcessState == GemProcessState.Idle);
        Assert.Equal("", state.LoadedProcessProgramId);

        Publish(new CarrierStateChangedEvent("LP1", "C1", "1101", true, "Clamped", "Loaded"));
        await UntilAsync(() => state.CarrierId == "C1");
        Assert.Equal(("LP1", "1101", "Clamped", "Loaded"), (state.LoadPortId, state.CarrierSlotMap, state.CarrierState, state.LoadPortState));
        // A cleared carrier event empties both the carrier and the load-port fields.
        Publish(new CarrierStateChangedEvent("LP1", "C1", "", true, "", "", isCleared: true));
        await UntilAsync(() => state.CarrierId == "");
        Assert.Equal("", state.LoadPortId);

        Publish(new MaterialStateChangedEvent("W1", "PM1", "InProcess", "C1", "1101", "robot"));
        await UntilAsync(() => state.MaterialId == "W1");
        Assert.Equal(("PM1", "InProcess", "robot"), (state.MaterialLocation, state.MaterialState, state.LastMaterialTrackingSource));
    }

    [Fact]
    public async Task EquipmentBridge_SendsMappedCeidForDeviceTreeState()
    {
        // Only the INIT entry is enabled, and it matches ignoring case the state the DeviceTree
        // double gives, since the event has no payload.
        var settings = Settings(
            M("EquipmentStateChanged", "Init", ceid: 10, enabled: false),
            M("EquipmentStateChanged", "Other", ceid: 11),
            M("equipmentstatechanged", "INIT", ceid: 12));
        using var bridge = new SecsGemEquipmentServiceBridge(settings, _sender, new DeviceTree(), _bus);
        bridge.Start();

        Publish(new EqpStateChangedEvent());

        // WaitCalls also waits a further 50 ms, so a second report would break the exact match.
        Assert.Equal(["E12"], await WaitCalls(1));
    }

    [Fact]
    public void ProcessBridge_PublishesNeutralOnceWhileSeveralRunsAndFollowsTheOneLeft()
    {
        // The test asserts right after each publish without waiting, so the bridge must publish on
        // the publishing thread. Trace: A runs (Executing:RCP-A), B runs (one Initializing with no
        // program), and the pauses publish nothing while two runs remain. A completes, so the
        // bridge follows B (Paused:RCP-B).
        var chambers = new Chambers();
        var published = Projections();
        using var bridge = new SecsGemProcessServiceBridge(chambers, _bus);
        bridge.Start();
        Guid a1 = Guid.NewGuid(), b1 = Guid.NewGuid(), a2 = Guid.NewGuid();

        Status(chambers, "A", a1, ProcessStatus.Running, "RCP-A");
        Status(chambers, "B", b1, ProcessStatus.Running, "RCP-B");
        Status(chambers, "A", a1, ProcessStatus.Paused, "RCP-A");
        Status(chambers, "B", b1, ProcessStatus.Paused, "RCP-B");
        Assert.Equal(["Executing:RCP-A", "Initializing:"], published);

        // The chamber record is updated to match the event first, because the bridge compares
        // events against the chamber's current run.
        chambers.Current["A"] = new(a1, "RCP-A", ProcessStatus.Completed);
        Publish(new ProcessCompletedEvent("A", a1, new ProcessExecutionResult(a1, true)));
        Assert.Equal("Paused:RCP-B", published[^1]);

        // Several runs again: the neutral state is published once more.
        Status(chambers, "A", a2, ProcessStatus.Running, "RCP-A2");
        Status(chambers, "A", a2, ProcessStatus.Paused, "RCP-A2");
        Assert.Equal(["Executing:RCP-A", "Initializing:", "Paused:RCP-B", "Initializing:"], published);
    }

    [Fact]
    public void ProcessBridge_IgnoresStaleExecution()
    {
        var chambers = new Chambers();
        var published = Projections();
        using var bridge = new SecsGemProcessServiceBridge(chambers, _bus);
        bridge.Start();
        Guid stale = Guid.NewGuid(), current = Guid.NewGuid();
        chambers.Current["A"] = new(current, "RCP", ProcessStatus.Running);

        // The event names a run other than the chamber's current one, so nothing is published.
        Publish(new ProcessStatusChangedEvent("A", stale, ProcessStatus.Running));
        Assert.Empty(published);
        Publish(new ProcessStatusChangedEvent("A", current, ProcessStatus.Running));
        Publish(new ProcessCompletedEvent("A", stale, new ProcessExecutionResult(stale, true)));
        // A completion whose result names another execution.
        Publish(new ProcessCompletedEvent("A", current, new ProcessExecutionResult(stale, true)));
        Assert.Equal(["Executing:RCP"], published);

        // A failed result for the current run is published as Aborted, together with the run's
        // recipe.
        Publish(new ProcessCompletedEvent("A", current, new ProcessExecutionResult(current, false, "boom")));
        Assert.Equal(["Executing:RCP", "Aborted:RCP"], published);
    }

    [Fact]
    public async Task SafetyBridge_ReportsOnlyEnabledMappingsIgnoringCase()
    {
        // Alarms are matched by alarm id to an ALID and motion-guard violations by reason to a
        // CEID, both ignoring case; disabled entries send nothing.
        var settings = Settings(
            M("AlarmTriggered", "ALM1", alid: 1, enabled: false),
            M("ALARMTRIGGERED", "alm1", alid: 2),
            M("AlarmTriggered", "ALM2", alid: 3, enabled: false),
            M("MotionGuardViolation", "Speed", ceid: 501, enabled: false),
            M("motionguardviolation", "zone", ceid: 500),
            M("MotionGuardViolation", "Rejected", ceid: 499));
        using var bridge = new SecsGemSafetyEventBridge(settings, _sender, _bus);
        bridge.Start();

        // The double refuses CEID 499 with an argument error; the reports after it still go out.
        Publish(new MotionGuardViolationEvent("Rejected"));
        Publish(new AlarmChangedEvent(AlarmChangeKind.Triggered, Alarm("ALM2", "x")));
        Publish(new MotionGuardViolationEvent("Speed"));
        Publish(new AlarmChangedEvent(AlarmChangeKind.Triggered, Alarm("Alm1", "Door open")));
        Publish(new MotionGuardViolationEvent("ZONE"));

        // Sets are delayed 100 ms in the double, yet E500, published later, still comes second.
        // This shows the bridge sends one report after another.
        Assert.Equal(["S2:Door open", "E500"], await WaitCalls(2));
    }

    [Fact]
    public async Task SafetyBridge_ClearReusesTriggerMappingAndKeepsSetBeforeClear()
    {
        var settings = Settings(
            M("AlarmTriggered", "ALM1", alid: 2),
            M("AlarmTriggered", "ALM3", alid: 30),
            M("AlarmCleared", "ALM3", alid: 31));
        using var bridge = new SecsGemSafetyEventBridge(settings, _sender, _bus);
        bridge.Start();

        // The double takes longer over a set than a clear, so a clear sent alongside would overtake it.
        Publish(new AlarmChangedEvent(AlarmChangeKind.Triggered, Alarm("ALM1", "Door open")));
        Publish(new AlarmChangedEvent(AlarmChangeKind.Cleared, Alarm("ALM1", "Door open")));
        Publish(new AlarmChangedEvent(AlarmChangeKind.Dispositioned, Alarm("ALM3", "Vacuum")));
        Publish(new AlarmChangedEvent(AlarmChangeKind.Cleared, Alarm("ALM3", "Vacuum")));

        // A Dispositioned change is sent as a set, and clears carry no text.
        Assert.Equal(["S2:Door open", "C2:", "S30:Vacuum", "C31:"], await WaitCalls(4));
    }

    private SecsGemSettingsService Settings(params SecsGemBusinessEventMapping[] mappings)
        => (_folder = new SettingsFolder(new SecsGemOptions { BusinessEventMappings = mappings })).Service();

    private static SecsGemBusinessEventMapping M(string type, string key, uint ceid = 0, uint alid = 0, bool enabled = true)
        => new() { EventType = type, EventKey = key, CeId = ceid, AlarmId = alid, Enabled = enabled };

    private static Alarm Alarm(string id, string text) => new() { AlarmId = id, MessageInfo = new() { DefaultText = text } };

    private void Publish<T>(T item) => _bus.GetEvent<PubSubEvent<T>>().Publish(item);

    private void Status(Chambers chambers, string chamber, Guid id, ProcessStatus status, string recipe)
    {
        chambers.Current[chamber] = new(id, recipe, status);
        Publish(new ProcessStatusChangedEvent(chamber, id, status));
    }

    private List<string> Projections()
    {
        var published = new List<string>();
        _bus.GetEvent<PubSubEvent<ProcessStateChangedEvent>>().Subscribe(e => published.Add($"{e.State}:{e.ProcessProgramId}"));
        return published;
    }

    private async Task<string[]> WaitCalls(int count)
    {
        // After the count is reached, 50 ms more pass so a surplus call is caught by the exact
        // comparison.
        await UntilAsync(() => _sender.Calls.Count >= count);
        await Task.Delay(50);
        return [.. _sender.Calls];
    }

    private sealed class Sender : ISecsGemMessageSender
    {
        /// <summary>
        /// A concurrent queue, because sends can finish on pool threads after the awaited delay.
        /// </summary>
        public ConcurrentQueue<string> Calls { get; } = new();

        public Task<SecsMessage?> SendEventReportAsync(uint dataId, uint ceid, uint rptId = 0, string variablesText = "", bool waitBit = false, CancellationToken ct = default)
        {
            ArgumentOutOfRangeException.ThrowIfEqual(ceid, 499u);
            Calls.Enqueue($"E{ceid}");
            return Task.FromResult<SecsMessage?>(null);
        }

        public async Task<SecsMessage?> SendAlarmReportAsync(bool set, uint alid, string alarmText, bool waitBit = false, CancellationToken ct = default)
        {
            if (set)
                await Task.Delay(100, ct);
            Calls.Enqueue($"{(set ? "S" : "C")}{alid}:{alarmText}");
            return null;
        }

        /// <summary>
        /// No test expects the bridges to use these send kinds; calling one throws
        /// NotSupportedException.
        /// </summary>
        public Task<SecsMessage?> SendTerminalMessageAsync(byte terminalId, string text, bool waitBit = false, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SecsMessage?> SendManualMessageAsync(byte stream, byte function, bool waitBit, string bodyText, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SecsMessage?> SendManualMessageByConnectionAsync(string connectionId, byte stream, byte function, bool waitBit, string bodyText, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
