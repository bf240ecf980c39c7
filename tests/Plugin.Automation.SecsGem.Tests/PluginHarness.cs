using System.Collections.Concurrent;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.States;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Process.Abstractions;
using BRAVANIA.Process.Models;
using BRAVANIA.Recipe.Abstractions;
using BRAVANIA.Recipe.Models;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Secs2;
using Prism.Events;

namespace Plugin.Automation.SecsGem.Tests;

/// <summary>
/// Does the platform's part around SecsGemPlugin with the stand-ins: a temp state folder, a machine
/// definition with one passive EAP connection, the device tree, process system and recipe service,
/// initialize + start, hosts that select, stop, restart.
/// </summary>
internal sealed class PluginHarness : IAsyncDisposable
{
    /// <summary>
    /// Every host that connected, so DisposeAsync can close each one.
    /// </summary>
    private readonly List<HsmsTestHost> _hosts = [];
    /// <summary>
    /// True only after both InitializeAsync and StartAsync succeed, and cleared before stopping, so
    /// DisposeAsync does not stop a plug-in that StopAsync already stopped.
    /// </summary>
    private bool _running;

    private PluginHarness(string folder, int port) => (Folder, Port) = (folder, port);

    public string Folder { get; }
    public int Port { get; }
    /// <summary>
    /// Bus, Automation, Semi, Mapper, Log and Participant are replaced on every start and stay null
    /// until the first one.
    /// </summary>
    public EventAggregator Bus { get; private set; } = null!;
    public AutomationService Automation { get; private set; } = null!;
    public StandInSemiEntry Semi { get; private set; } = null!;
    public StandInPjMapper Mapper { get; private set; } = null!;
    public RecordingLog Log { get; private set; } = null!;
    public ISdmRuntimeParticipant Participant { get; private set; } = null!;
    /// <summary>
    /// Single throws unless exactly one connector is registered.
    /// </summary>
    public IAutomationConnector Connector => Automation.Connectors.Single();
    /// <summary>
    /// Chambers and Recipes are created once with the harness, so their contents survive
    /// RestartAsync while the other services are rebuilt.
    /// </summary>
    public Chambers Chambers { get; } = new();
    public RecipeServiceDouble Recipes { get; } = new();

    public static async Task<PluginHarness> StartAsync(Func<SecsGemOptions, SecsGemOptions>? edit = null, int? port = null)
    {
        // Without a port, HsmsTestHost.FreePort picks one; the folder name gets a unique suffix
        // from the temp-directory call.
        var harness = new PluginHarness(Directory.CreateTempSubdirectory("secsgem-plugin-").FullName, port ?? HsmsTestHost.FreePort());
        var definition = new MachineDefinition();
        var options = Options(harness.Port);
        // edit receives the default options; if edit is null or returns null, the defaults are
        // written.
        definition.WriteConfiguration("Automation", edit?.Invoke(options) ?? options, "SecsGem");
        // The definition is saved to disk before the plug-in starts, because the plug-in is given
        // a MachineDefinitionFile on this path, not the object.
        File.WriteAllText(harness.DefinitionPath, definition.ToJson());
        await harness.StartPluginAsync();
        return harness;
    }

    private string DefinitionPath => Path.Combine(Folder, "machine-definition.json");

    /// <summary>
    /// Under the same state root that StartPluginAsync passes to StoragePathService, in its
    /// secs-gem subfolder.
    /// </summary>
    public string StatePath(string file) => Path.Combine(Folder, "state", "secs-gem", file);

    /// <summary>A new start of the plug-in (new platform services) on the same definition and state folder.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartPluginAsync();
    }

    public async Task StopAsync()
    {
        _running = false;
        // WaitAsync throws TimeoutException if the participant does not stop within
        // HsmsTestHost.Timeout.
        await Participant.StopAsync(CancellationToken.None).WaitAsync(HsmsTestHost.Timeout);
    }

    public async Task<HsmsTestHost> ConnectHostAsync()
    {
        var host = await HsmsTestHost.ConnectAsync(Port);
        // The host is tracked before SelectAsync, so it is still disposed if the select fails.
        _hosts.Add(host);
        await host.SelectAsync();
        return host;
    }

    /// <summary>
    /// Prism keys events by type, so only subscribers to PubSubEvent of the same T receive the
    /// payload.
    /// </summary>
    public void Publish<T>(T payload) => Bus.GetEvent<PubSubEvent<T>>().Publish(payload);

    /// <summary>What select takes from each TEvent the bus carries from now on.</summary>
    public ConcurrentQueue<T> Record<TEvent, T>(Func<TEvent, T> select)
    {
        var seen = new ConcurrentQueue<T>();
        // Only events published after this call are seen; select runs on the publisher's call and
        // its result is queued.
        Bus.GetEvent<PubSubEvent<TEvent>>().Subscribe(e => seen.Enqueue(select(e)));
        return seen;
    }

    /// <summary>Sends a primary with the wait bit and returns the reply's body.</summary>
    public static async Task<SecsItem> SendAsync(HsmsTestHost host, byte stream, byte function, SecsItem body)
        => (await host.SendAsync(stream, function, body, wait: true))!.Body!;

    /// <summary>The next unsolicited data message SxFy from the equipment; other frames are skipped.</summary>
    public static async Task<SecsItem> NextAsync(HsmsTestHost host, byte stream, byte function)
    {
        while (true)
        {
            var frame = await host.ReceiveAsync();
            // Control frames and data messages with another stream or function are read and
            // dropped, so later calls cannot see them.
            if (frame.Header.IsDataMessage && frame.Header.Stream == stream && frame.Header.Function == function)
                return frame.Body!;
        }
    }

    public static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + HsmsTestHost.Timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Condition not reached in time.");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_running)
            await StopAsync();
        foreach (var host in _hosts)
            await host.DisposeAsync();
        // A background write may still be finishing; a few tries let it end.
        for (var attempt = 0; attempt < 5 && Directory.Exists(Folder); attempt++)
        {
            try { Directory.Delete(Folder, recursive: true); }
            catch (IOException) { await Task.Delay(100); }
        }
    }

    private async Task StartPluginAsync()
    {
        Bus = new EventAggregator();
        Automation = new AutomationService();
        Semi = new StandInSemiEntry(TimeSpan.FromMilliseconds(200));
        Mapper = new StandInPjMapper();
        Log = new RecordingLog();
        var definition = new MachineDefinitionFile(DefinitionPath);
        // The same MachineDefinitionFile fills two constructor parameters; Recipes and Chambers
        // are the shared instances.
        Participant = new SecsGemPlugin(Bus, definition, definition, new JsonFileStore(), new StoragePathService(Path.Combine(Folder, "state")),
            Automation, Log, Recipes, new DeviceTree(), Semi, [Mapper], Chambers).RuntimeParticipant;
        await Participant.InitializeAsync(CancellationToken.None);
        await Participant.StartAsync(CancellationToken.None);
        // Set only after both lifecycle calls succeed; if one throws, DisposeAsync will not call
        // StopAsync.
        _running = true;
    }

    private static SecsGemOptions Options(int port)
    {
        // T3 and T5 to T8 all use the same 2-second value.
        var timer = TimeSpan.FromSeconds(2);
        return new SecsGemOptions
        {
            Mdln = "TEST",
            SoftRev = "1.0",
            SpoolingEnabled = true,
            MaxSpoolMessages = 10,
            Connections = [new SecsGemConnectionOptions { Port = port, T3 = timer, T5 = timer, T6 = timer, T7 = timer, T8 = timer, LinktestInterval = TimeSpan.Zero }],
            VariableDefinitions = [new SecsGemVariableDef { Svid = 2001, Name = "LotCount", Type = "U4", Value = "3" }],
            EquipmentConstantDefinitions = [new SecsGemEquipmentConstantDef { EcId = 1001, Name = "Delay", DefaultValue = "10", CurrentValue = "10" }],
            ReportDefinitions = [new SecsGemReportDef { RptId = 6001, Name = "Status", VariableIdsText = "2001" }],
            EventDefinitions = [new SecsGemEventDef { CeId = 5000, Name = "ProcessStarted" }, new SecsGemEventDef { CeId = 5100 }, new SecsGemEventDef { CeId = 5110 }],
            AlarmDefinitions = [new SecsGemAlarmDef { AlId = 4001, Name = "DoorOpen", AlarmText = "Door open", SourceAlarmId = "DOOR_OPEN" }],
            BusinessEventMappings =
            [
                new SecsGemBusinessEventMapping { EventType = "ProcessStateChanged", EventKey = "Started", CeId = 5000 },
                new SecsGemBusinessEventMapping { EventType = "EquipmentStateChanged", EventKey = "Init", CeId = 5200 },
                new SecsGemBusinessEventMapping { EventType = "AlarmTriggered", EventKey = "DOOR_OPEN", AlarmId = 4001 }
            ]
        };
    }
}

/// <summary>Records the plug-in's log lines as "LEVEL message".</summary>
internal sealed class RecordingLog : ILogService
{
    public ConcurrentQueue<string> Lines { get; } = new();
    public void Info(string message) => Lines.Enqueue("INFO " + message);
    public void Warn(string message) => Lines.Enqueue("WARN " + message);
    /// <summary>
    /// Only the message is kept; the exception argument is not recorded.
    /// </summary>
    public void Error(string message, Exception? exception = null) => Lines.Enqueue("ERROR " + message);
}

/// <summary>The platform's device part tree: the equipment part and its state machine in one.</summary>
internal sealed class DeviceTree : IDevicePartTree, IDevicePart, IEquipmentStateMachine
{
    /// <summary>
    /// Returns itself as the current part and as its own state machine, whose state is always Init.
    /// </summary>
    public IDevicePart Current => this;
    public IEquipmentStateMachine StateMachine => this;
    public EquipmentState CurrentState => EquipmentState.Init;
}

/// <summary>The platform's process system: each chamber's current execution; while Down it cannot list them.</summary>
internal sealed class Chambers : IProcessSystem
{
    public Dictionary<string, ProcessExecutionContext> Current { get; } = [];
    public bool Down { get; set; }
    /// <summary>
    /// Only listing fails while Down; GetExecution below still answers. The keys are copied, so
    /// callers do not see later changes to Current.
    /// </summary>
    public IReadOnlyList<string> GetActiveChamberKeys() => Down ? throw new InvalidOperationException("Process system down.") : [.. Current.Keys];
    public ProcessExecutionContext? GetExecution(string chamberKey) => Current.GetValueOrDefault(chamberKey);
}

/// <summary>The platform's recipe service: recipes and their versions in memory.</summary>
internal sealed class RecipeServiceDouble : IRecipeWorkbenchService
{
    public List<RecipeEntity> Recipes { get; } = [];
    public List<RecipeVersion> Versions { get; } = [];

    /// <summary>
    /// Matches on Key only, ignoring case.
    /// </summary>
    public Task<RecipeEntity?> FindRecipeByNameOrKeyAsync(string nameOrKey, CancellationToken ct = default)
        => Task.FromResult(Recipes.FirstOrDefault(r => string.Equals(r.Key, nameOrKey, StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// The filter and paging arguments are ignored; the whole list is returned.
    /// </summary>
    public Task<IReadOnlyList<RecipeEntity>> ListRecipesAsync(string? filter, int pageIndex, int pageSize, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<RecipeEntity>>(Recipes);
    public Task<RecipeEntity> CreateRecipeAsync(RecipeEntity recipe, CancellationToken ct = default)
    {
        // Any RecipeId the caller set is replaced with a new Guid.
        recipe.RecipeId = Guid.NewGuid();
        Recipes.Add(recipe);
        return Task.FromResult(recipe);
    }
    public Task<RecipeVersion> SaveNewVersionAsync(Guid recipeId, string comment, string dataJson, string? setup, Guid profileRef, Guid? processId, string user, CancellationToken ct = default)
    {
        // All recipes share one version list, and the version number is its new count. Example:
        // the first save for recipe A gives 1, then a save for recipe B gives 2.
        var version = new RecipeVersion { DataJson = dataJson, Setup = setup, ProfileRef = profileRef, ProcessId = processId };
        Versions.Add(version);
        // Single throws unless exactly one recipe has this id, and by then the version has already
        // been added.
        Recipes.Single(r => r.RecipeId == recipeId).CurrentVersionNo = Versions.Count;
        return Task.FromResult(version);
    }
    public Task<bool> SoftDeleteRecipeAsync(Guid recipeId, string reason, string user, CancellationToken ct = default)
        => Task.FromResult(Recipes.RemoveAll(r => r.RecipeId == recipeId) > 0);
    public Task<RecipeVersion?> GetRecipeVersionAsync(Guid recipeId, int versionNo, CancellationToken ct = default)
        => Task.FromResult(Versions.ElementAtOrDefault(versionNo - 1));
    public Task<IReadOnlyList<RecipeVersion>> GetRecipeVersionsAsync(Guid recipeId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<RecipeVersion>>(Versions);
}
