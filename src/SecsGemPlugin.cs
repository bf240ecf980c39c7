/*
 * Composes the SECS/GEM plug-in in its constructor. It loads settings and the persisted host
 * state, then builds the spool, message sender, job manager and one message handler chain. It then
 * creates an HsmsSession for each configured connection, and every session shares that handler
 * chain. The single EAP connection becomes the primary session; its state object also feeds the
 * control state machine and the S14/S16 job handlers. The bridges and the primary session go to
 * the runtime participant, which the platform drives. Workbench view models are built only on each
 * CreateWorkbench call, over the same session manager, sender and runtime state.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Process.Abstractions;
using BRAVANIA.Recipe.Abstractions;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Gem.Services;
using BRAVANIA.Variable.Abstractions;
using Plugin.Automation.SecsGem.Jobs;
using Plugin.Automation.SecsGem.Persistence;
using Plugin.Automation.SecsGem.Services;
using Plugin.Automation.SecsGem.Transport;
using Plugin.Automation.SecsGem.ViewModels;
using Prism.Dialogs;
using Prism.Events;

namespace Plugin.Automation.SecsGem;

/// <summary>
/// The plug-in's start: the platform calls it with its services; it creates each of the plug-in's
/// classes once, joins them to the SECS/GEM library, and hands the runtime participant back.
/// </summary>
public sealed class SecsGemPlugin
{
    private readonly IEventAggregator eventBus;
    private readonly SecsGemSettingsService settingsService;
    /// <summary>
    /// One instance, shared by the event bridge and by every debug view model that CreateWorkbench
    /// builds.
    /// </summary>
    private readonly SecsGemRuntimeState runtimeState = new();
    /// <summary>
    /// Holds every session by connection id. The connector, the runtime participant and each debug
    /// view model reach sessions through this one manager.
    /// </summary>
    private readonly SecsGemSessionManager sessionManager = new();
    private readonly SecsGemMessageSender messageSender;
    private readonly HsmsSession primarySession;
    private readonly IAlarmSystem? alarmSystem;
    private readonly IVariableService? variableService;
    private readonly IVariableSelectionService? variableSelectionService;
    private readonly IFlowWorkspace? flowWorkspace;
    private readonly IFlowProjectHost? projectHost;

    public SecsGemPlugin(
        IEventAggregator eventBus,
        IActiveMachineDefinition activeMachineDefinition,
        IMachineDocument machineDocument,
        IJsonStore jsonStore,
        IStoragePathService storagePaths,
        IAutomationService automationService,
        ILogService logger,
        IRecipeWorkbenchService? recipeWorkbenchService = null,
        IDevicePartTree? devicePartTree = null,
        ISemiEntry? semiEntry = null,
        IEnumerable<IPjMapper>? processJobMappers = null,
        IProcessSystem? processSystem = null,
        IAlarmSystem? alarmSystem = null,
        IVariableService? variableService = null,
        IVariableSelectionService? variableSelectionService = null,
        IFlowWorkspace? flowWorkspace = null,
        IFlowProjectHost? projectHost = null,
        IDialogService? dialogService = null)
    {
        this.eventBus = eventBus;
        this.alarmSystem = alarmSystem;
        this.variableService = variableService;
        this.variableSelectionService = variableSelectionService;
        this.flowWorkspace = flowWorkspace;
        this.projectHost = projectHost;
        // Built first because the variable registry, spool, sender, message handler and connection
        // list below all read from it.
        settingsService = new SecsGemSettingsService(activeMachineDefinition, machineDocument, jsonStore, storagePaths);

        var hostDynamicState = new SecsGemHostDynamicState();
        var hostDynamicStateStore = new SecsGemHostDynamicStateStore(jsonStore, storagePaths);
        // The stored host state is applied before any session exists, so the first message handled
        // already sees it.
        hostDynamicStateStore.Load().ApplyTo(hostDynamicState);

        var variableRegistry = new SecsGemVariableRegistry(settingsService);
        // The spool gets settingsService.LoadOptions as a method group, not as an options value.
        var spool = new SecsGemPersistentSpoolService(new SecsGemSpoolService(), new SecsGemSpoolQueueStore(jsonStore, storagePaths), settingsService.LoadOptions);
        messageSender = new SecsGemMessageSender(sessionManager, settingsService, hostDynamicState, variableRegistry, spool);
        var eventReportPublisher = new SecsGemEventReportPublisher(messageSender);
        // The job manager reports through the event report publisher, which sends through the
        // message sender built just above.
        var jobManager = new SecsGemJobManager(new SecsGemJobStateStore(jsonStore, storagePaths), eventBus, eventReportPublisher);

        // The EAP connection's session is the primary one: its state gates the job handlers and
        // holds the control mode.
        var connections = settingsService.LoadConnectionOptions();
        // Single throws unless exactly one connection has the EAP purpose. A definition with no
        // EAP connection, or with two, therefore fails here, during construction.
        var primaryOptions = connections.Single(connection => connection.Purpose == SecsGemConnectionPurpose.Eap);
        var primaryState = new SecsGemSessionState();
        // The control state machine works on primaryState, the same object the job handlers and
        // the primary session receive.
        var controlStateMachine = new SecsGemControlStateMachine(primaryState, primaryOptions.InitialControlMode);
        var communicationStateMachine = new SecsGemCommunicationStateMachine();

        ISecsStreamHandler[] streamHandlers =
        [
            new S14ControlJobStreamHandler(jobManager, primaryState),
            new S16ProcessingManagementStreamHandler(jobManager, primaryState)
        ];
        // One handler chain serves every session. The outer persistence handler wraps the message
        // handler and also receives the host state, the settings and the state store.
        var messageHandler = new SecsGemHostDynamicStatePersistenceHandler(
            new SecsGemMessageHandler(
                streamHandlers,
                communicationStateMachine,
                settingsService,
                hostDynamicState,
                variableRegistry,
                new RecipeProcessProgramStore(recipeWorkbenchService, settingsService),
                new WpfUserPromptService(dialogService)),
            hostDynamicState,
            settingsService,
            hostDynamicStateStore);

        HsmsSession? primary = null;
        // Each connection is registered under its ConnectionId. Only the primary connection shares
        // primaryState; each other connection gets a fresh session state.
        foreach (var connection in connections)
        {
            var isPrimary = connection == primaryOptions;
            var session = new HsmsSession(connection, isPrimary ? primaryState : new SecsGemSessionState(), messageHandler, variableRegistry);
            sessionManager.Register(connection.ConnectionId, connection, session);
            if (isPrimary)
                primary = session;
        }
        // primaryOptions was taken from this same connection list, so the loop has set primary and
        // the null-forgiving operator holds.
        primarySession = primary!;

        RuntimeParticipant = new SecsGemRuntimeParticipant(
            new SecsGemConnector(sessionManager),
            automationService,
            new SecsGemEventBridge(eventBus, settingsService, new Lazy<ISecsGemMessageSender>(() => messageSender), runtimeState),
            new SecsGemEquipmentServiceBridge(settingsService, messageSender, devicePartTree, eventBus),
            new SecsGemProcessServiceBridge(processSystem, eventBus, logger),
            new SecsGemProcessJobExecutionBridge(jobManager, processJobMappers ?? [], semiEntry, eventBus, logger),
            new SecsGemSafetyEventBridge(settingsService, messageSender, eventBus),
            primarySession,
            controlStateMachine,
            sessionManager,
            communicationStateMachine,
            logger);
    }

    /// <summary>The participant the platform drives: initialize, start, stop.</summary>
    public ISdmRuntimeParticipant RuntimeParticipant { get; }

    /// <summary>
    /// The workbench the platform shows in its region (WPF); created on request, not at start.
    /// </summary>
    public SecsGemWorkbenchViewModel CreateWorkbench()
    {
        // Each call builds new view models over the shared primary session, session manager,
        // sender and runtime state. The settings view model receives the debug view model built on
        // the line above.
        var debug = new SecsGemDebugViewModel(primarySession, sessionManager, settingsService, messageSender, runtimeState);
        var settings = new SecsGemSettingsViewModel(settingsService, debug, variableService, alarmSystem, flowWorkspace, projectHost, eventBus, variableSelectionService);
        return new SecsGemWorkbenchViewModel(settings, debug);
    }
}
