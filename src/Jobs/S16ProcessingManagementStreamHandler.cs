/*
 * Serves four S16 functions, picked by function number in HandleAsync: process job create (11),
 * process job command (5), process job status (17) and control job command (27). Create and
 * command paths first pass the OnlineRemote gate in CanModifyJobs. They are then parsed into
 * models or trigger values and forwarded to the process or control job manager. The status path
 * skips the gate and lists every process job the process manager returns. Parse, mode and mapping
 * failures come back as normal ACK bodies carrying one error entry. Every reply goes through
 * Reply, which answers with the request function plus one.
 */
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>
/// SEMI E40 PRJob / SEMI E94 CtrlJob 管理流。
///
/// <para>覆盖 SF：16=11（PRJobCreateEnhanced）、16=5（PRJobCommand）、16=17（PRJobStatusRequest）、
/// 16=27（CtrlJobCommand）。解析 body → 调用 <see cref="SecsGemJobManager"/> 的
/// Create/Execute/GetProcessJobs API，构造 ACK 规约 body。</para>
///
/// <para>ACK 规约：</para>
/// <list type="bullet">
///   <item><description>16=12（PRJobCreateEnhanced）：L[3]{PRJOBID A, ACKA Boolean, L 错误{L[2]{UINT4 code, A text}}}</description></item>
///   <item><description>16=6（PRJobCommand）：L[2]{ACKA Boolean, L 错误{L[2]{UINT4 code, A text}}}</description></item>
///   <item><description>16=18（PRJobStatusRequest / MultiSpec）：L[n]{L[2]{PRJOBID A, PRJOBSTATE A}}</description></item>
///   <item><description>16=28（CtrlJob 命令ACK）：L[2]{ACKA Boolean, L 错误{L[2]{UINT4 code, A text}}}</description></item>
/// </list>
/// </summary>
public sealed class S16ProcessingManagementStreamHandler : ISecsStreamHandler
{
    /// <summary>
    /// Used for process job create, command and status; it may be the same instance as
    /// _controlJobManager when the single-manager constructor is used.
    /// </summary>
    private readonly SecsGemJobManager _processJobManager;
    /// <summary>
    /// Used only for S16F27 control job commands.
    /// </summary>
    private readonly SecsGemJobManager _controlJobManager;
    /// <summary>
    /// Null disables the control-mode gate in CanModifyJobs.
    /// </summary>
    private readonly SecsGemSessionState? _sessionState;

    /// <summary>单 JobManager 构造（Process / Control 共用同一管理器）。</summary>
    public S16ProcessingManagementStreamHandler(SecsGemJobManager jobManager, SecsGemSessionState? sessionState = null)
        : this(jobManager, jobManager, sessionState)
    {
    }

    public S16ProcessingManagementStreamHandler(
        SecsGemJobManager processJobManager,
        SecsGemJobManager controlJobManager,
        SecsGemSessionState? sessionState = null)
    {
        _processJobManager = processJobManager;
        _controlJobManager = controlJobManager;
        _sessionState = sessionState;
    }

    public byte Stream => SecsGemJobStandard.ProcessingManagementStream;

    /// <summary>
    /// The literal 17 is the status request. This list must match the switch in HandleAsync,
    /// because a function accepted here but missing there would throw.
    /// </summary>
    public bool CanHandle(byte stream, byte function)
        => stream == Stream && function is SecsGemJobStandard.Function.ProcessJobCommand or SecsGemJobStandard.Function.ProcessJobCreateEnhanced or 17 or SecsGemJobStandard.Function.ControlJobCommand;

    public async Task<HsmsFrame> HandleAsync(HsmsFrame request, CancellationToken cancellationToken)
    {
        // The default arm throws InvalidDataException; it is reached only for functions that
        // CanHandle would have rejected.
        SecsItem body = request.Header.Function switch
        {
            SecsGemJobStandard.Function.ProcessJobCreateEnhanced => await CreateS16F12BodyAsync(request.Body, cancellationToken).ConfigureAwait(false),
            SecsGemJobStandard.Function.ProcessJobCommand => await CreateS16F6BodyAsync(request.Body, cancellationToken).ConfigureAwait(false),
            17 => CreateS16F18Body(),
            SecsGemJobStandard.Function.ControlJobCommand => await CreateS16F28BodyAsync(request.Body, cancellationToken).ConfigureAwait(false),
            _ => throw new InvalidDataException($"不支持的 S16F{request.Header.Function}。")
        };
        return Reply(request, body);
    }

    /// <summary>16=12：创建 PRJob（E40 PRJobCreateEnhanced）。</summary>
    private async Task<SecsItem> CreateS16F12BodyAsync(SecsItem? requestBody, CancellationToken cancellationToken)
    {
        // Gate failure replies with an empty PRJOBID because the body has not been read yet.
        if (!CanModifyJobs())
        {
            return CreateProcessJobCreateReply(string.Empty, SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ParametersImproperlySpecified, "控制模式不是 OnlineRemote，拒绝创建 PRJob。"));
        }

        if (!TryReadProcessJobCreateEnhanced(requestBody, out var processJob, out var error))
        {
            // processJob is non-null only when PRJOBID parsed and a later field failed, so the
            // reply can echo that ID; otherwise the ID is empty.
            return CreateProcessJobCreateReply(processJob?.ProcessJobId ?? string.Empty, error);
        }

        // TryReadProcessJobCreateEnhanced always assigns a job when it returns true, which is why
        // the null-forgiving operator is used.
        var result = await _processJobManager.CreateProcessJobAsync(processJob!, cancellationToken).ConfigureAwait(false);
        return CreateProcessJobCreateReply(processJob!.ProcessJobId, result);
    }

    /// <summary>16=6：PRJob 命令（Start/Stop/Abort/Cancel，E40 PRJobCommand，按 PRCMDNAME）。</summary>
    private async Task<SecsItem> CreateS16F6BodyAsync(SecsItem? requestBody, CancellationToken cancellationToken)
    {
        if (!CanModifyJobs())
        {
            return CreateAckReply(SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ParametersImproperlySpecified, "控制模式不是 OnlineRemote，拒绝 PRJob 命令。"));
        }

        if (!TryReadProcessJobCommand(requestBody, out var processJobId, out var commandName, out var error))
        {
            return CreateAckReply(error);
        }

        // The name reaching here has been trimmed and upper-cased by TryReadProcessJobCommand.
        if (!TryMapProcessJobCommand(commandName, out var trigger))
        {
            return CreateAckReply(SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "不支持的 PRCMDNAME：" + commandName));
        }

        // The manager's result is passed through unchanged; its Accepted flag becomes ACKA.
        var result = await _processJobManager.ExecuteProcessJobCommandAsync(processJobId, trigger, cancellationToken).ConfigureAwait(false);
        return CreateAckReply(result);
    }

    /// <summary>16=18：PRJob 状态查询（E40 PRJobStatusRequest / MultiSpec）。回全部 PRJOB 状态列表。</summary>
    private SecsItem CreateS16F18Body()
    {
        // No mode gate applies here. Jobs are listed in the manager's order, and an empty manager
        // yields L[0].
        var jobs = _processJobManager.GetProcessJobs();
        return SecsItem.List(jobs
            .Select(job => SecsItem.List(SecsItem.Ascii(job.ProcessJobId), SecsItem.Ascii(ToProcessJobStateName(job.State))))
            .ToArray());
    }

    /// <summary>16=28：CtrlJob 命令（E94 CtrlJobCommand：CTLJOBCMD Start/Stop/Abort/Cancel/Deselect → trigger）。</summary>
    private async Task<SecsItem> CreateS16F28BodyAsync(SecsItem? requestBody, CancellationToken cancellationToken)
    {
        if (!CanModifyJobs())
        {
            return CreateAckReply(SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ParametersImproperlySpecified, "控制模式不是 OnlineRemote，拒绝 CtrlJob 命令。"));
        }

        if (!TryReadControlJobCommand(requestBody, out var controlJobId, out var commandCode, out var error))
        {
            return CreateAckReply(error);
        }

        // Unknown command codes are refused here, so the manager is never called with them.
        if (!TryMapControlJobCommand(commandCode, out var trigger))
        {
            return CreateAckReply(SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, $"不支持的 CTLJOBCMD：{commandCode}"));
        }

        var result = await _controlJobManager.ExecuteControlJobCommandAsync(controlJobId, trigger, cancellationToken).ConfigureAwait(false);
        return CreateAckReply(result);
    }

    // ===== body 解析 =====

    /// <summary>
    /// 解析 16=11（E40 PRJobCreateEnhanced）。
    /// body = L[6]{ DATAID, PRJOBID, MF(须为 13), 物料, 配方, PRPROCESSSTART }。
    /// </summary>
    private static bool TryReadProcessJobCreateEnhanced(SecsItem? requestBody, out SecsGemProcessJob? processJob, out SecsGemJobResult error)
    {
        processJob = null;
        error = null!;

        // Exactly six items are required; DATAID at index 0 is never read.
        if (requestBody is null || !requestBody.IsList || requestBody.Items.Count != 6)
        {
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.SyntaxError, "S16F11 体必须是 L[6]{DATAID, PRJOBID, MF, 物料, 配方, PRPROCESSSTART}。");
            return false;
        }

        // PRJOBID is validated first so that every later failure can echo it in the 16=12 reply.
        var processJobId = SecsGemJobSecsItemReader.ReadAscii(requestBody.Items[1]).Trim();
        if (string.IsNullOrWhiteSpace(processJobId))
        {
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "PRJOBID 不能为空。");
            return false;
        }

        // MF must read as unsigned and equal CarrierAndSlot. On failure processJob holds only the
        // ID, for the reply.
        if (!SecsGemJobSecsItemReader.TryReadUnsigned(requestBody.Items[2], out var materialFormat)
            || materialFormat != SecsGemJobStandard.MaterialFormat.CarrierAndSlot)
        {
            processJob = new SecsGemProcessJob { ProcessJobId = processJobId };
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "仅支持 MF=13（载具/槽位）。");
            return false;
        }

        if (!TryReadMaterials(requestBody.Items[3], out var materials))
        {
            processJob = new SecsGemProcessJob { ProcessJobId = processJobId };
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.SyntaxError, "物料清单必须是 L[m]{ L[2]{ CARRIERID, L 槽位 } }。");
            return false;
        }

        if (!TryReadRecipeSpecification(requestBody.Items[4], out var recipeMethod, out var recipeId, out var recipeParameters))
        {
            processJob = new SecsGemProcessJob { ProcessJobId = processJobId };
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.SyntaxError, "配方引用必须是 L[3]{ PRRECIPEMETHOD, RCPSPEC, L 参数 }。");
            return false;
        }

        // PRPROCESSSTART is read as a boolean into AutoStart.
        var autoStart = SecsGemJobSecsItemReader.ReadBoolean(requestBody.Items[5]);
        processJob = new SecsGemProcessJob
        {
            ProcessJobId = processJobId,
            Materials = materials,
            RecipeMethod = recipeMethod,
            RecipeId = recipeId,
            RecipeParameters = recipeParameters,
            AutoStart = autoStart
        };
        return true;
    }

    /// <summary>解析物料清单。material = L[2]{ CARRIERID(A), L 槽位号(UINT) }。</summary>
    private static bool TryReadMaterials(SecsItem item, out List<SecsGemProcessJobMaterial> materials)
    {
        // An empty material list L[0] succeeds with no materials; any bad entry fails the whole
        // list.
        materials = [];
        if (!item.IsList)
        {
            return false;
        }

        foreach (var material in item.Items)
        {
            if (!material.IsList || material.Items.Count != 2 || !material.Items[1].IsList)
            {
                return false;
            }

            var carrierId = SecsGemJobSecsItemReader.ReadAscii(material.Items[0]).Trim();
            if (string.IsNullOrWhiteSpace(carrierId))
            {
                return false;
            }

            var slots = new List<int>();
            foreach (var slotItem in material.Items[1].Items)
            {
                // Slot numbers must be unsigned and non-zero: L[2]{"C1", L[3]{1, 2, 3}} gives
                // slots [1, 2, 3], while a 0 anywhere fails the list.
                if (!SecsGemJobSecsItemReader.TryReadUnsigned(slotItem, out var slot) || slot == 0)
                {
                    return false;
                }

                slots.Add((int)slot);
            }

            materials.Add(new SecsGemProcessJobMaterial { CarrierId = carrierId, SlotNumbers = slots });
        }

        return true;
    }

    /// <summary>
    /// 解析配方引用。recipeRef = L[3]{ PRRECIPEMETHOD(UINT, 1 或 2), RCPSPEC(A), L 参数 }。
    /// </summary>
    private static bool TryReadRecipeSpecification(SecsItem item, out byte recipeMethod, out string recipeId, out List<SecsGemProcessJobRecipeParameter> parameters)
    {
        // The outs are reset first, so a failed parse leaves method 0, an empty ID and no
        // parameters.
        recipeMethod = 0;
        recipeId = string.Empty;
        parameters = [];

        if (!item.IsList || item.Items.Count != 3 || !item.Items[2].IsList)
        {
            return false;
        }

        // Only the two named recipe methods are accepted. The parameter list is still read for
        // either method.
        if (!SecsGemJobSecsItemReader.TryReadUnsigned(item.Items[0], out var method)
            || method is not SecsGemJobStandard.RecipeMethod.RecipeOnly and not SecsGemJobStandard.RecipeMethod.RecipeWithVariantParameters)
        {
            return false;
        }

        recipeMethod = (byte)method;
        // The recipe ID is not checked for blank here, unlike parameter names.
        recipeId = SecsGemJobSecsItemReader.ReadAscii(item.Items[1]).Trim();
        foreach (var parameter in item.Items[2].Items)
        {
            if (!parameter.IsList || parameter.Items.Count != 2)
            {
                return false;
            }

            var name = SecsGemJobSecsItemReader.ReadAscii(parameter.Items[0]).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // Each value is stored as text from FormatValue, whatever the SECS item format of the
            // value.
            parameters.Add(new SecsGemProcessJobRecipeParameter { Name = name, Value = SecsGemJobSecsItemReader.FormatValue(parameter.Items[1]) });
        }

        return true;
    }

    /// <summary>
    /// 解析 16=5 Command body = L[2]{ L[2]{DATAID, PRJOBID}, L[2]{PRCMDNAME(A), L 参数} }。
    /// </summary>
    private static bool TryReadProcessJobCommand(SecsItem? requestBody, out string processJobId, out string commandName, out SecsGemJobResult error)
    {
        processJobId = string.Empty;
        commandName = string.Empty;
        error = null!;

        // Both inner lists must hold exactly two items; DATAID and the command parameter list are
        // never read.
        if (requestBody is null
            || !requestBody.IsList
            || requestBody.Items.Count != 2
            || !requestBody.Items[0].IsList
            || requestBody.Items[0].Items.Count != 2
            || !requestBody.Items[1].IsList
            || requestBody.Items[1].Items.Count != 2)
        {
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.SyntaxError, "S16F5 体必须是 L[2]{ L[2]{DATAID, PRJOBID}, L[2]{PRCMDNAME, L 参数} }。");
            return false;
        }

        processJobId = SecsGemJobSecsItemReader.ReadAscii(requestBody.Items[0].Items[1]).Trim();
        // Upper-casing here means "start" and "START" reach TryMapProcessJobCommand as the same
        // string.
        commandName = SecsGemJobSecsItemReader.ReadAscii(requestBody.Items[1].Items[0]).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(processJobId) || string.IsNullOrWhiteSpace(commandName))
        {
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "PRJOBID 与 PRCMDNAME 不能为空。");
            return false;
        }

        return true;
    }

    /// <summary>解析 16=27 CtrlJob Command body = L[3]{ CTRLJOBID(A), CTLJOBCMD(UINT4), L 参数 }。</summary>
    private static bool TryReadControlJobCommand(SecsItem? requestBody, out string controlJobId, out uint commandCode, out SecsGemJobResult error)
    {
        controlJobId = string.Empty;
        commandCode = 0;
        error = null!;

        // Only two items are required; a third item, if present, is not read.
        if (requestBody is null || !requestBody.IsList || requestBody.Items.Count < 2)
        {
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.SyntaxError, "S16F27 体必须是 L[3]{ CTRLJOBID, CTLJOBCMD, L 参数 }。");
            return false;
        }

        controlJobId = SecsGemJobSecsItemReader.ReadAscii(requestBody.Items[0]).Trim();
        // Fails when the ID is blank or CTLJOBCMD does not read as an unsigned value.
        if (string.IsNullOrWhiteSpace(controlJobId) || !SecsGemJobSecsItemReader.TryReadUnsigned(requestBody.Items[1], out commandCode))
        {
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "CTRLJOBID 与 CTLJOBCMD 不能为空。");
            return false;
        }

        return true;
    }

    // ===== 命令码 → 状态机 trigger =====

    private static bool TryMapProcessJobCommand(string commandName, out SecsGemProcessJobTrigger trigger)
    {
        // The default arm assigns Start only to fill the out parameter; callers discard it when
        // false is returned.
        switch (commandName)
        {
            case SecsGemJobStandard.ProcessJobCommandName.Start:
                trigger = SecsGemProcessJobTrigger.Start;
                return true;
            case SecsGemJobStandard.ProcessJobCommandName.Stop:
                trigger = SecsGemProcessJobTrigger.Stop;
                return true;
            case SecsGemJobStandard.ProcessJobCommandName.Abort:
                trigger = SecsGemProcessJobTrigger.Abort;
                return true;
            case SecsGemJobStandard.ProcessJobCommandName.Cancel:
                trigger = SecsGemProcessJobTrigger.Cancel;
                return true;
            default:
                trigger = SecsGemProcessJobTrigger.Start;
                return false;
        }
    }

    private static bool TryMapControlJobCommand(uint commandCode, out SecsGemControlJobTrigger trigger)
    {
        switch (commandCode)
        {
            case SecsGemJobStandard.ControlJobCommandCode.Start:
                trigger = SecsGemControlJobTrigger.Start;
                return true;
            case SecsGemJobStandard.ControlJobCommandCode.Stop:
                trigger = SecsGemControlJobTrigger.Stop;
                return true;
            case SecsGemJobStandard.ControlJobCommandCode.Abort:
                trigger = SecsGemControlJobTrigger.Abort;
                return true;
            case SecsGemJobStandard.ControlJobCommandCode.Cancel:
            // Deselect and Cancel both map to Cancel. In SecsGemControlJobStateMachine, Cancel
            // moves Queued or Selected to Completed and has no transition from Executing.
            case SecsGemJobStandard.ControlJobCommandCode.Deselect:
                trigger = SecsGemControlJobTrigger.Cancel;
                return true;
            default:
                trigger = SecsGemControlJobTrigger.Start;
                return false;
        }
    }

    // ===== ACK 构造 =====

    private static SecsItem CreateProcessJobCreateReply(string processJobId, SecsGemJobResult result)
        => SecsItem.List(
            SecsItem.Ascii(processJobId),
            SecsItem.Boolean(result.Accepted),
            CreateErrorList(result));

    /// <summary>
    /// An accepted result gives L[2]{TRUE, L[0]}; a failed one gives L[2]{FALSE, L[1]{L[2]{U4 code,
    /// A text}}}.
    /// </summary>
    private static SecsItem CreateAckReply(SecsGemJobResult result)
        => SecsItem.List(
            SecsItem.Boolean(result.Accepted),
            CreateErrorList(result));

    /// <summary>
    /// At most one error entry is produced, built from the result's single code and text.
    /// </summary>
    private static SecsItem CreateErrorList(SecsGemJobResult result)
        => result.Accepted
            ? SecsItem.List()
            : SecsItem.List(SecsItem.List(SecsItem.U4(result.ErrorCode), SecsItem.Ascii(result.ErrorText)));

    // ===== 状态名映射 =====

    internal static string ToProcessJobStateName(SecsGemProcessJobState state)
        => state switch
        {
            SecsGemProcessJobState.Queued => "QUEUED",
            SecsGemProcessJobState.SettingUp => "SETTING_UP",
            SecsGemProcessJobState.WaitingForStart => "WAITING_FOR_START",
            SecsGemProcessJobState.Processing => "PROCESSING",
            SecsGemProcessJobState.Stopping => "STOPPING",
            SecsGemProcessJobState.Aborting => "ABORTING",
            SecsGemProcessJobState.ProcessComplete => "PROCESS_COMPLETE",
            _ => state.ToString().ToUpperInvariant()
        };

    // ===== Reply 构造 =====

    private static HsmsFrame Reply(HsmsFrame request, SecsItem body)
    {
        var header = request.Header;
        // Same reply rule as for S14: the function becomes function plus one (11 gives 12, 27
        // gives 28), the wait bit is cleared and the system bytes are copied.
        var replyHeader = SecsHeader.Data(
            header.DeviceId,
            header.Stream,
            (byte)(header.Function + 1),
            waitBit: false,
            systemBytes: header.SystemBytes);
        return new HsmsFrame(replyHeader, body);
    }

    /// <summary>
    /// A null session state permits every change. The gate covers create and both command paths but
    /// not the status query.
    /// </summary>
    private bool CanModifyJobs()
        => _sessionState is null || _sessionState.ControlMode == GemControlMode.OnlineRemote;
}
