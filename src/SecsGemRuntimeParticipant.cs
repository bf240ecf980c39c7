/*
 * Registers the SECS/GEM connector with the automation service and drives its service bridges and
 * HSMS sessions through the runtime lifecycle. InitializeAsync registers the connector and
 * attaches the control state machine to the HSMS session. StartAsync starts five bridges, may
 * enable the communication state machine from a primary session, then opens listeners for all
 * auto-enabled passive sessions at once. Any failure in StartAsync rolls back through StopAsync
 * with a five-second budget and rethrows. StopAsync disables communication, disconnects connected
 * sessions and then stops the bridges in the reverse of start order.
 */
using Plugin.Automation.SecsGem.Services;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Services;
using Plugin.Automation.SecsGem.Transport;

namespace Plugin.Automation.SecsGem;

/// <summary>
///     SECS/GEM 自动化插件运行时参与者。集中管理 connector、event 和 equipment 服务桥接的生命周期。
/// </summary>
internal sealed class SecsGemRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly SecsGemConnector                   connector;
    private readonly IAutomationService                 automationService;
    private readonly SecsGemEventBridge                 eventBridge;
    private readonly SecsGemEquipmentServiceBridge      equipmentServiceBridge;
    private readonly SecsGemProcessServiceBridge        processServiceBridge;
    private readonly SecsGemProcessJobExecutionBridge   processJobExecutionBridge;
    private readonly SecsGemSafetyEventBridge           safetyEventBridge;
    private readonly HsmsSession                        hsmsSession;
    private readonly SecsGemControlStateMachine         controlStateMachine;
    private readonly ISecsGemSessionManager             sessionManager;
    private readonly SecsGemCommunicationStateMachine   communicationStateMachine;
    private readonly ILogService                        logger;

    /// <summary>
    /// 初始化运行时参与者的工作状态与依赖，后续由 ISdmRuntimeParticipant 驱动生命周期。
    /// </summary>
    public SecsGemRuntimeParticipant(
        SecsGemConnector                    connector,
        IAutomationService                  automationService,
        SecsGemEventBridge                  eventBridge,
        SecsGemEquipmentServiceBridge       equipmentServiceBridge,
        SecsGemProcessServiceBridge         processServiceBridge,
        SecsGemProcessJobExecutionBridge    processJobExecutionBridge,
        SecsGemSafetyEventBridge            safetyEventBridge,
        HsmsSession                         hsmsSession,
        SecsGemControlStateMachine          controlStateMachine,
        ISecsGemSessionManager              sessionManager,
        SecsGemCommunicationStateMachine    communicationStateMachine,
        ILogService                         logger)
    {
        this.connector                  = connector;
        this.automationService          = automationService;
        this.eventBridge                = eventBridge;
        this.equipmentServiceBridge     = equipmentServiceBridge;
        this.processServiceBridge       = processServiceBridge;
        this.processJobExecutionBridge  = processJobExecutionBridge;
        this.safetyEventBridge          = safetyEventBridge;
        this.hsmsSession                = hsmsSession;
        this.controlStateMachine        = controlStateMachine;
        this.sessionManager             = sessionManager;
        this.communicationStateMachine  = communicationStateMachine;
        this.logger                     = logger;

        // The dependsOn entry names the participant id this one declares a dependency on, and the
        // id given here is the one others would list to depend on this plugin.
        Descriptor = new RuntimeParticipantDescriptor(
            id:            "Plugin.Automation.SecsGem",
            displayName:   "SECS/GEM 连接器",
            criticality:   RuntimeCriticality.NonCritical,
            dependsOn:     ["Plugin.Platform.Automation"]
        );
    }

    /// <summary>
    /// 参与方描述器。声明标识、依赖与关键度，供运行时拓扑求解使用。
    /// </summary>
    public RuntimeParticipantDescriptor Descriptor { get; }

    /// <summary>
    /// 注册连接器并挂接控制状态机，不主动触达硬件/外部资源。
    /// </summary>
    public Task InitializeAsync(CancellationToken ct)
    {
        // Cancellation is checked once, before registering, and both steps then run to completion.
        ct.ThrowIfCancellationRequested();

        this.automationService.Register(this.connector);
        this.hsmsSession.AttachControlStateMachine(this.controlStateMachine);
        this.logger.Info("SECS/GEM 连接器已注册");
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// 启动各服务桥接，使插件进入工作状态。
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        // This check sits outside the try, so a token cancelled before start throws without
        // running the rollback.
        ct.ThrowIfCancellationRequested();

        try
        {
            // Bridges start in a fixed order, and StopAsync stops them in the reverse order.
            this.eventBridge.Start();
            this.equipmentServiceBridge.Start();
            this.processServiceBridge.Start();
            this.processJobExecutionBridge.Start();
            this.safetyEventBridge.Start();

            var sessions = this.sessionManager.GetSessions();
            // Prefers the EAP session; if there is none, the first session stands in. An
            // empty session list yields null, and the null-conditional check below skips enabling.
            var primarySession = sessions.FirstOrDefault(item => item.Options.Purpose == SecsGemConnectionPurpose.Eap)
                                 ?? sessions.FirstOrDefault();
            // The property pattern needs both Enabled and AutoEnable to be true. For example, a
            // single non-EAP session with both flags set stands in as primary and enables
            // communication, while a disabled primary session leaves the state machine untouched.
            if (primarySession?.Options is { Enabled: true, AutoEnable: true })
            {
                this.communicationStateMachine.Enable();
                this.logger.Info("SECS/GEM 通信已使能：设备将主动发起 S1F13 建立通信（ECR）");
            }

            // 对启用且 AutoEnable 的被动（非 Active）会话主动拉起监听，等待 host 连入。
            var passiveStarts = sessions
                .Where(item => item.Options.Enabled && item.Options.AutoEnable && !item.Options.IsActive)
                .Select(session => StartPassiveSessionAsync(session, ct));

            // Select is lazy, so WhenAll enumerates it and calls StartPassiveSessionAsync for each
            // session, letting the listeners start concurrently. Non-cancellation failures are
            // logged inside that method, so mostly cancellation reaches the catch below.
            await Task.WhenAll(passiveStarts).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses its own five-second token instead of ct, which may already be
            // cancelled, so StopAsync still gets bounded time to disconnect sessions.
            try
            {
                using var cleanupCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await StopAsync(cleanupCts.Token).ConfigureAwait(false);
            }
            catch (Exception cleanupError)
            {
                // A rollback failure is only logged, so the original startup exception is the one
                // rethrown.
                this.logger.Error("SECS/GEM 启动回滚失败。", cleanupError);
            }

            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// 处理应用程序已完全就绪的事件。当前无需额外操作。
    /// </summary>
    public Task OnApplicationReadyAsync(CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// 断开已连接的会话并停止服务桥接，使插件进入空闲状态。
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        // Communication is disabled before any session disconnects.
        this.communicationStateMachine.Disable();
        try
        {
            // Only connected sessions are disconnected, one at a time. If one DisconnectAsync
            // throws or is cancelled, the loop ends, but the finally block still stops every
            // bridge.
            foreach (var session in this.sessionManager.GetSessions().Where(item => item.Session.IsConnected))
            {
                await session.Session.DisconnectAsync(ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Stop is called on every bridge, including bridges that never started when this runs
            // as StartAsync's rollback.
            this.safetyEventBridge.Stop();
            this.processJobExecutionBridge.Stop();
            this.processServiceBridge.Stop();
            this.equipmentServiceBridge.Stop();
            this.eventBridge.Stop();
        }
    }

    /// <summary>
    /// 拉起单个会话的 Passive 侧监听。
    /// 失败仅记录日志，不抛出（取消除外）。
    /// </summary>
    private async Task StartPassiveSessionAsync(ISecsGemSessionContext session, CancellationToken ct)
    {
        // This entry is logged before the attempt, so a failure entry always follows a matching
        // scheduled entry.
        this.logger.Info($"SECS/GEM Passive 自动监听已调度：[{session.ConnectionId}] {session.Options.Host}:{session.Options.Port}");
        try
        {
            await session.Session.ConnectAsync(ct).ConfigureAwait(false);
            this.logger.Info($"SECS/GEM Passive 监听已自动启动：[{session.ConnectionId}] {session.Options.Host}:{session.Options.Port}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the Task.WhenAll in StartAsync fails and the
            // startup rolls back.
            throw;
        }
        catch (Exception ex)
        {
            // Other errors are swallowed, so one failing listener neither stops the other sessions
            // nor fails StartAsync.
            this.logger.Error($"SECS/GEM Passive 自动监听启动失败：[{session.ConnectionId}] {session.Options.Host}:{session.Options.Port}", ex);
        }
    }
}
