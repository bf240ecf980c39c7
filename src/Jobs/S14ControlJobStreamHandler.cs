/*
 * Handles the S14F9 create-object request for control jobs and answers it with an S14F10 body.
 * When a session state is present and not OnlineRemote, the request is refused before the body is
 * read. Otherwise the body is parsed into a SecsGemControlJob and passed to
 * SecsGemJobManager.CreateControlJobAsync. The reply echoes OBJSPEC and an empty attribute list,
 * then gives OBJACK with at most one error entry. Parse and mode failures become OBJACK 1 replies
 * rather than exceptions.
 */
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>
/// SEMI E94 CtrlJob 建立流。S14F9 body = L[3]{OBJSPEC, OBJTYPE("CONTROLJOB"), L 属性}。
///
/// <para>职责：解析 S14F9，在 OnlineRemote 下将 CtrlJob 交给
/// <see cref="SecsGemJobManager"/> 创建为 <see cref="SecsGemControlJob"/>，
/// 回 S14F10 L[3]{OBJSPEC, L 属性, L[2]{OBJACK, L 错误}}（OBJACK=0 接受 / 1 拒绝）。</para>
/// </summary>
public sealed class S14ControlJobStreamHandler : ISecsStreamHandler
{
    /// <summary>
    /// Matched after the received OBJTYPE is trimmed and upper-cased, so "ControlJob" and "
    /// controljob " both match.
    /// </summary>
    private const string ControlJobObjectType = "CONTROLJOB";
    /// <summary>
    /// OBJACK byte sent when the result is Accepted; any other result sends ObjectAckFailed.
    /// </summary>
    private const byte ObjectAckSuccess = 0;
    private const byte ObjectAckFailed = 1;

    private readonly SecsGemJobManager _controlJobManager;
    /// <summary>
    /// Optional gate source: when null the control-mode check is skipped and every well-formed
    /// request reaches the manager.
    /// </summary>
    private readonly BRAVANIA.SecsGem.Gem.Models.SecsGemSessionState? _sessionState;

    public S14ControlJobStreamHandler(
        SecsGemJobManager controlJobManager,
        BRAVANIA.SecsGem.Gem.Models.SecsGemSessionState? sessionState = null)
    {
        _controlJobManager = controlJobManager;
        _sessionState = sessionState;
    }

    public byte Stream => SecsGemJobStandard.ObjectServicesStream;

    public bool CanHandle(byte stream, byte function)
        => stream == Stream && function == SecsGemJobStandard.Function.CreateObjectRequest;

    public async Task<HsmsFrame> HandleAsync(HsmsFrame request, CancellationToken cancellationToken)
    {
        var bodyItem = await CreateS14F10BodyAsync(request.Body, cancellationToken).ConfigureAwait(false);
        var header = request.Header;
        // The reply function is the request function plus one (9 gives 10), and the system bytes
        // are copied so the host can pair the reply with its request.
        var replyHeader = SecsHeader.Data(
            header.DeviceId,
            header.Stream,
            (byte)(header.Function + 1),
            waitBit: false,
            systemBytes: header.SystemBytes);
        return new HsmsFrame(replyHeader, bodyItem);
    }

    private async Task<SecsItem> CreateS14F10BodyAsync(SecsItem? requestBody, CancellationToken cancellationToken)
    {
        // Checked before parsing, so this reply echoes an empty OBJSPEC.
        if (_sessionState is not null && _sessionState.ControlMode != BRAVANIA.SecsGem.Gem.Models.GemControlMode.OnlineRemote)
        {
            return CreateReply(string.Empty, SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.ParametersImproperlySpecified, "控制模式不是 OnlineRemote，拒绝创建 CtrlJob。"));
        }

        if (!TryReadCreateObjectRequest(requestBody, out var objectSpec, out var controlJob, out var error))
        {
            // objectSpec is still empty if the outer shape was wrong, but holds the parsed OBJSPEC
            // if only OBJTYPE or an attribute failed.
            return CreateReply(objectSpec, error);
        }

        // The manager's result alone decides OBJACK and the error entry.
        var result = await _controlJobManager.CreateControlJobAsync(controlJob, cancellationToken).ConfigureAwait(false);
        return CreateReply(objectSpec, result);
    }

    private static bool TryReadCreateObjectRequest(
        SecsItem? requestBody,
        out string objectSpec,
        out SecsGemControlJob? controlJob,
        out SecsGemJobResult error)
    {
        objectSpec = string.Empty;
        controlJob = null;
        // Placeholder for the out parameter; callers read error only when false is returned.
        error = null!;

        // Only the outer shape is checked here; items 0 and 1 are read as ASCII whatever their
        // item format.
        if (requestBody is null || !requestBody.IsList || requestBody.Items.Count != 3 || !requestBody.Items[2].IsList)
        {
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.SyntaxError, "S14F9 体必须是 L[3]{ OBJSPEC, OBJTYPE, L 属性 }。");
            return false;
        }

        objectSpec = SecsGemJobSecsItemReader.ReadAscii(requestBody.Items[0]).Trim();
        var objectType = SecsGemJobSecsItemReader.ReadAscii(requestBody.Items[1]).Trim().ToUpperInvariant();
        if (objectType != ControlJobObjectType)
        {
            error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "仅支持 OBJTYPE=ControlJob，收到：" + objectType);
            return false;
        }

        // Default ID taken from OBJSPEC; an OBJID or CTRLJOBID attribute overrides it, and the
        // last such attribute wins.
        var objectId = ResolveObjectId(objectSpec);
        var procJobIds = new List<string>();
        var startMethod = SecsGemControlJobStartMethod.User;

        // Attributes are applied in order, unknown ATTRIDs are skipped, and repeated
        // PROCESSINGCTRLSPEC lists are appended to each other.
        foreach (var attr in requestBody.Items[2].Items)
        {
            if (!attr.IsList || attr.Items.Count != 2)
            {
                error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.SyntaxError, "S14F9 属性必须是 L[2]{ ATTRID, ATTRDATA }。");
                return false;
            }

            var attrId = SecsGemJobSecsItemReader.ReadAscii(attr.Items[0]).Trim().ToUpperInvariant();
            var attrData = attr.Items[1];
            switch (attrId)
            {
                case "OBJID":
                case "CTRLJOBID":
                    objectId = SecsGemJobSecsItemReader.ReadAscii(attrData).Trim();
                    break;
                case "PROCESSINGCTRLSPEC":
                    if (!attrData.IsList)
                    {
                        error = SecsGemJobResult.Fail(SecsGemJobStandard.ErrorCode.InvalidAttributeValue, "PROCESSINGCTRLSPEC 必须是 PRJOBID 列表。");
                        return false;
                    }

                    // An entry is either a list whose first item is the PRJOBID or a bare ASCII
                    // ID, and blank IDs are dropped: L[2]{L[1]{"PJ1"}, "PJ2"} gives ["PJ1",
                    // "PJ2"].
                    procJobIds.AddRange(attrData.Items
                        .Select(item => item.IsList && item.Items.Count > 0
                            ? SecsGemJobSecsItemReader.ReadAscii(item.Items[0]).Trim()
                            : SecsGemJobSecsItemReader.ReadAscii(item).Trim())
                        .Where(id => !string.IsNullOrWhiteSpace(id)));
                    break;
                case "STARTMETHOD":
                    // True selects Auto and false selects User; without this attribute the job
                    // keeps User.
                    startMethod = SecsGemJobSecsItemReader.ReadBoolean(attrData)
                        ? SecsGemControlJobStartMethod.Auto
                        : SecsGemControlJobStartMethod.User;
                    break;
            }
        }

        // This method does not reject an empty control job ID or an empty PRJOBID list.
        controlJob = new SecsGemControlJob
        {
            ControlJobId = objectId,
            ProcessJobIds = procJobIds,
            StartMethod = startMethod
        };
        return true;
    }

    /// <summary>
    /// Takes text after the first colon: "CJ:CJ-01" gives "CJ-01" and "A:B:C" gives "B:C". With no
    /// colon, or one at the very end as in "CJ:", the whole trimmed spec is used.
    /// </summary>
    private static string ResolveObjectId(string objectSpec)
    {
        var separatorIndex = objectSpec.IndexOf(':', StringComparison.Ordinal);
        return separatorIndex >= 0 && separatorIndex < objectSpec.Length - 1
            ? objectSpec[(separatorIndex + 1)..].Trim()
            : objectSpec.Trim();
    }

    /// <summary>
    /// Builds L[3]{OBJSPEC, L[0], L[2]{OBJACK, errors}}. Errors is L[0] when accepted, otherwise
    /// L[1]{L[2]{U4 code, A text}}.
    /// </summary>
    private static SecsItem CreateReply(string objectSpec, SecsGemJobResult result)
    {
        var objectAck = result.Accepted ? ObjectAckSuccess : ObjectAckFailed;
        var errorList = result.Accepted
            ? SecsItem.List()
            : SecsItem.List(SecsItem.List(SecsItem.U4(result.ErrorCode), SecsItem.Ascii(result.ErrorText)));
        return SecsItem.List(
            SecsItem.Ascii(objectSpec),
            SecsItem.List(),
            SecsItem.List(
                SecsItem.Binary(objectAck),
                errorList));
    }
}
