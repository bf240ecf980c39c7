// Example host: does the platform's part with the stand-ins from stubs/ and runs the plug-in.
// Usage: dotnet run --project examples/SecsGemExampleHost [machine-definition.json] [state folder]
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.Machine.Configuration;
using Plugin.Automation.SecsGem;
using Prism.Events;

// Builds the plug-in from a machine definition file and a state folder, each taken from the
// command line or given a default. It then initializes and starts the runtime participant, waits
// for Ctrl+C or the end of standard input, and stops it.
var definitionPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "machine-definition.json");
var stateFolder = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "secs-gem-state");
var logger = new ConsoleLogService();
var machineDefinition = new MachineDefinitionFile(definitionPath);

// The same definition object is passed twice: once as the active machine definition and once as
// the machine document.
var plugin = new SecsGemPlugin(
    new EventAggregator(),
    machineDefinition,
    machineDefinition,
    new JsonFileStore(),
    new StoragePathService(stateFolder),
    new AutomationService(),
    logger,
    semiEntry: new StandInSemiEntry(TimeSpan.FromSeconds(1)),
    processJobMappers: [new StandInPjMapper()]);

var participant = plugin.RuntimeParticipant;
// InitializeAsync must finish before StartAsync runs.
await participant.InitializeAsync(CancellationToken.None);
await participant.StartAsync(CancellationToken.None);
logger.Info($"Example host running (definition {definitionPath}, state {stateFolder}); Ctrl+C or end of input stops it.");

var stop = new TaskCompletionSource();
// Setting e.Cancel keeps the process alive, so StopAsync below still runs. TrySetResult lets both
// stop paths fire without throwing.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
_ = Task.Run(() => { while (Console.In.ReadLine() is not null) { } stop.TrySetResult(); });
await stop.Task;

await participant.StopAsync(CancellationToken.None);
logger.Info("Example host stopped.");
